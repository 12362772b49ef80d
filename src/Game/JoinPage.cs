using System.Net;
using System.Text.Json;

namespace Brinobex.Game;

public static class JoinPage
{
    private const string Style = """
        <style>
          body { margin:0; min-height:100vh; display:grid; place-items:center; background:#12151c; color:#e7e9ee;
                 font-family: Inter, system-ui, sans-serif; }
          form, .box { width:min(420px, calc(100vw - 32px)); background:#1a1e27; border:1px solid #2a3040; border-radius:16px; padding:24px; }
          h1 { margin:0 0 4px; font-size:22px; } p { color:#9aa3b5; margin:0 0 16px; line-height:1.45; }
          label { display:block; font-size:13px; color:#9aa3b5; margin:12px 0 4px; }
          input, textarea { width:100%; box-sizing:border-box; background:#12151c; color:#e7e9ee; border:1px solid #2a3040;
                            border-radius:10px; padding:10px; font:inherit; }
          button { margin-top:18px; width:100%; padding:12px; border:0; border-radius:999px; background:#7c5cff; color:white;
                   font-weight:700; font-size:15px; cursor:pointer; }
          .err { color:#ff8f8f; margin-top:12px; }
        </style>
        """;

    private const string AppStyle = """
        <style>
          ol { color:#c9cfdb; padding-left:20px; line-height:1.5; margin:0 0 12px; } li { margin:4px 0; }
          input.link { width:100%; box-sizing:border-box; background:#12151c; color:#e7e9ee; border:1px solid #2a3040; border-radius:10px; padding:10px; font:inherit; }
        </style>
        """;

    // A browser on an invite link gets instructions instead of a dead end: players join
    // from their own copy of Brinobex, which brings its own AI to the game.
    public static string FromApp(GameState g, string link)
    {
        // Every value from the game or the link is HTML-encoded before it goes into the page.
        static string E(string s) => WebUtility.HtmlEncode(s);
        return $"""
            <!DOCTYPE html><html lang="en"><head><meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1" />
            <title>Join {E(g.World.Name)} · Brinobex</title>{Style}{AppStyle}</head><body>
            <div class="box">
              <h1>✦ Join {E(g.World.Name)}</h1>
              <p>{E(Prompts.Clip(g.World.Situation, 220))}</p>
              <p>Everyone in a multiplayer game shares their own AI with it, so it stays fast with so much going on. That's why you join from Brinobex on your PC or phone, not from a web browser:</p>
              <ol>
                <li>Open Brinobex (ask the host for it if you don't have it yet). The first time, it sets up its AI.</li>
                <li>On the main menu, choose <b>Join a friend's game</b>.</li>
                <li>Paste this invite link:</li>
              </ol>
              <input class="link" readonly value="{E(link)}" onclick="this.select()" />
              <button type="button" onclick="navigator.clipboard?.writeText({E(JsonSerializer.Serialize(link))}); this.textContent='Copied'">Copy the invite link</button>
            </div></body></html>
            """;
    }

    /// <summary>Shown once the host's game stopped running. After a short countdown the page goes
    /// back to the given home address, or, inside the app (recognised by its user agent), to the
    /// app's own home screen.</summary>
    public static string Closed(string home) =>
        $$"""
        <!DOCTYPE html><html lang="en"><head><meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1" />
        <title>Brinobex</title>{{Style}}</head><body><div class="box"><h1>This game has closed</h1>
        <p>The host isn't running this world for other devices right now. When they open it again, rejoin from <b>Friends' games</b> in your own Brinobex.</p>
        <button type="button" id="home" hidden>⏏ Back to my Brinobex</button><p id="note" hidden></p></div>
        <script>
          (() => {
            const app = /BrinobexApp/.test(navigator.userAgent), home = {{JsonSerializer.Serialize(home ?? "")}};
            if (!app && !home) return;
            const go = () => location.href = app ? 'brinobex://home' : home.replace(/\/$/, '') + '/';
            const btn = document.getElementById('home'), note = document.getElementById('note');
            btn.hidden = note.hidden = false; btn.onclick = go;
            let left = 10;
            const tick = () => { if (left <= 0) return go(); note.textContent = 'Going back in ' + left-- + '…'; setTimeout(tick, 1000); };
            tick();
          })();
        </script></body></html>
        """;

    /// <summary>
    /// This page keeps its own inline copy of the shared styles rather than using Style.
    /// </summary>
    public static string Expired() =>
        $$"""
        <!DOCTYPE html><html lang="en"><head><meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1" />
        <title>Brinobex</title><style>
          body { margin:0; min-height:100vh; display:grid; place-items:center; background:#12151c; color:#e7e9ee;
                 font-family: Inter, system-ui, sans-serif; }
          form, .box { width:min(420px, calc(100vw - 32px)); background:#1a1e27; border:1px solid #2a3040; border-radius:16px; padding:24px; }
          h1 { margin:0 0 4px; font-size:22px; } p { color:#9aa3b5; margin:0 0 16px; line-height:1.45; }
          label { display:block; font-size:13px; color:#9aa3b5; margin:12px 0 4px; }
          input, textarea { width:100%; box-sizing:border-box; background:#12151c; color:#e7e9ee; border:1px solid #2a3040;
                            border-radius:10px; padding:10px; font:inherit; }
          button { margin-top:18px; width:100%; padding:12px; border:0; border-radius:999px; background:#7c5cff; color:white;
                   font-weight:700; font-size:15px; cursor:pointer; }
          .err { color:#ff8f8f; margin-top:12px; }
        </style></head><body><div class="box"><h1>This invite isn't open</h1>
        <p>The host isn't running this multiplayer world right now. Ask them for a fresh invite link.</p></div></body></html>
        """;
}
