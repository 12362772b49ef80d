/*
 * Shows the host a page of remote Linux machines that RemoteServers keeps, with manage, status,
 * start, stop, update and remove actions for each, plus a form that installs and starts a new one
 * over SSH. BuildRenderTree draws everything from fields that the handlers change. _servers comes
 * from Remote.List through Refresh, _busy holds the id with a call in flight, and _status keeps
 * the latest note per server id. Run and Manage first pass through Ready, so a password-only
 * server has its password handed to RemoteServers before the SSH call, and failures become
 * readable notes through Explain. Install trims and checks the form, saves the server only after a
 * successful install, and forgets a never-saved id when the install fails.
 */
using System.Globalization;
using Brinobex.Components.Shared;
using Brinobex.Game.Dedicated;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Renci.SshNet.Common;

namespace Brinobex.Components.Pages;

/// <summary>
/// A computer of the host's own, running dedicated servers, installed over SSH: nothing
/// of Brinobex to start there beforehand, only a Linux machine with ssh.
/// </summary>
[Route("/servers")]
public class Servers : GameComponent
{
    /// <summary>
    /// Every saved-server read, password hand-over, SSH command and save on this page goes through
    /// this injected service.
    /// </summary>
    [Inject] private RemoteServers Remote { get; set; } = null!;

    /// <summary>
    /// A snapshot from Remote.List that only Refresh replaces, so a change made through Remote
    /// shows on the page only after Refresh runs.
    /// </summary>
    private List<RemoteServer> _servers = [];
    /// <summary>
    /// Model behind the install form. It is replaced only after a successful install, so a failed
    /// attempt keeps what was typed. Its Id is used for remembering and forgetting the password
    /// before the server is saved.
    /// </summary>
    private RemoteServer _new = new();
    /// <summary>
    /// Chooses between the key-path field and the password field. When it is false, Install clears
    /// KeyPath.
    /// </summary>
    private bool _useKey = true;
    /// <summary>
    /// Bound to both the install form's password field and each card's password prompt, so text
    /// typed in one shows in the other. Ready empties it once it has been handed over.
    /// </summary>
    private string _password = "";
    /// <summary>
    /// Optional local package path. After trimming, empty means no package is passed to
    /// InstallAsync.
    /// </summary>
    private string _package = "";
    /// <summary>
    /// _busy is a server id or "new" while a call runs, and null when idle. _error is for the
    /// install form, _progress is the latest install step, and _confirmRemove is the id whose
    /// remove box is open.
    /// </summary>
    private string? _busy, _error, _progress, _confirmRemove;
    /// <summary>
    /// Set only during Install. The install button combines it with _busy.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Latest note per server id. Entries are overwritten but never removed here.
    /// </summary>
    private readonly Dictionary<string, string> _status = [];

    /// <summary>The SSH key most people in this app will have, shown as the file's example path.</summary>
    private static string KeyHint =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "id_ed25519");

    /// <summary>
    /// The render tree is built by hand. Each call site has its own constant sequence number, which
    /// lets the diff match elements between renders even inside the loop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Dedicated servers · Brinobex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<header class=\"page-head\"><a class=\"back\" href=\"/\">←</a><h1>Dedicated servers</h1></header>");

        // Non-hosts get only the HostOnly component; none of the forms or buttons below are
        // rendered for them.
        if (!IsHost)
        {
            builder.OpenComponent<HostOnly>(5);
            builder.CloseComponent();
            return;
        }
        // When this copy is itself a dedicated server, the page only points to that server's own
        // settings.
        if (Game.Dedicated)
        {
            builder.AddMarkupContent(6, "<div class=\"pad\"><p class=\"muted\">This is a dedicated server: it's managed from another copy of Brinobex. <a href=\"/server\">This server's settings</a></p></div>");
            return;
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "pad settings");
        builder.AddMarkupContent(9, "<p class=\"muted\">A dedicated server runs Brinobex worlds on a Linux machine (64-bit, x86_64) for people to join from their own app. Nobody plays from it: you watch and run it from here. It needs no graphics card if it runs only on the AI its players lend.</p>");

        // One card per saved server. busy disables that card's buttons only while the call in
        // flight is for this same id.
        foreach (var s in _servers)
        {
            var busy = _busy == s.Id;
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card server-card");

            builder.OpenElement(12, "h3");
            builder.AddMarkupContent(13, "🖧 ");
            builder.AddContent(14, s.Name);
            builder.AddContent(15, " ");
            builder.OpenElement(16, "small");
            builder.AddAttribute(17, "class", "muted");
            builder.AddContent(18, s.User);
            builder.AddContent(19, "@");
            builder.AddContent(20, s.Host);
            // The SSH port is shown only when it differs from 22. For example, port 2222 reads
            // user@host:2222, while port 22 adds nothing.
            builder.AddContent(21, s.SshPort != 22 ? ":" + s.SshPort : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");

            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "muted small-note");
            builder.AddContent(25, "Players join with ");
            builder.OpenElement(26, "code");
            builder.AddContent(27, s.JoinAddress);
            builder.AddContent(28, "/join/");
            builder.AddMarkupContent(29, "<i>code</i>");
            builder.CloseElement();
            builder.AddContent(30, " (the code is on its Server page). Port ");
            builder.AddContent(31, s.GamePort);
            builder.AddMarkupContent(32, " must be open in the server's firewall.\n");
            // The host key line appears only once a fingerprint has been recorded, meaning it is
            // non-empty.
            if (s.Fingerprint.Length > 0)
            {
                builder.AddMarkupContent(33, "<br>");
                builder.OpenElement(34, "span");
                builder.AddContent(35, "Host key ");
                builder.AddContent(36, s.Fingerprint);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Shows whatever Run, Manage or Install last wrote for this id.
            if (_status.TryGetValue(s.Id, out var note))
            {
                builder.OpenElement(37, "p");
                builder.AddContent(38, note);
                builder.CloseElement();
            }

            // Shown only for servers that Remote says need a password. The value lands in the
            // shared _password, and Ready hands it over on the next action.
            if (Remote.NeedsPassword(s))
            {
                builder.OpenElement(39, "label");
                builder.AddContent(40, "Password for ");
                builder.AddContent(41, s.User);
                builder.AddContent(42, " ");
                builder.OpenElement(43, "input");
                builder.AddAttribute(44, "type", "password");
                builder.AddAttribute(45, "autocomplete", "off");
                builder.AddAttribute(46, "value", BindConverter.FormatValue(_password));
                // The binder runs on change rather than on each keystroke, so the field updates
                // _password when it loses focus.
                builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _password = v, _password));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddContent(48, " ");
                builder.AddMarkupContent(49, "<small class=\"muted\">(kept only until Brinobex closes)</small>");
                builder.CloseElement();
            }

            builder.OpenElement(50, "p");

            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn primary");
            builder.AddAttribute(53, "disabled", busy);
            // Each lambda captures its own loop variable, since foreach makes a fresh one per
            // pass, so each button acts on its own card's server.
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Manage(s)));
            builder.AddMarkupContent(55, "👁 Manage");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n");

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "btn ghost");
            builder.AddAttribute(59, "disabled", busy);
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StatusOf(s)));
            builder.AddContent(61, "Status");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n");

            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "btn ghost");
            builder.AddAttribute(65, "disabled", busy);
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartIt(s)));
            builder.AddContent(67, "Start");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n");

            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "class", "btn ghost");
            builder.AddAttribute(71, "disabled", busy);
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StopIt(s)));
            builder.AddContent(73, "Stop");
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n");

            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "btn ghost");
            builder.AddAttribute(77, "disabled", busy);
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateIt(s)));
            builder.AddAttribute(79, "title", "Stops the server, installs the latest version and starts it again: anyone playing is dropped for a minute");
            builder.AddContent(80, "Update");
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n");

            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "class", "btn ghost");
            builder.AddAttribute(84, "disabled", busy);
            // This only opens the confirmation box; nothing reaches the machine until its danger
            // button is pressed.
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmRemove = s.Id; }));
            builder.AddMarkupContent(86, "Remove…");
            builder.CloseElement();

            builder.CloseElement();

            // Only one confirmation can be open at a time, because _confirmRemove holds a single
            // id.
            if (_confirmRemove == s.Id)
            {
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "alert");
                builder.OpenElement(89, "p");
                builder.OpenElement(90, "b");
                builder.AddContent(91, "Remove the server from ");
                builder.AddContent(92, s.Host);
                builder.AddContent(93, "?");
                builder.CloseElement();
                builder.AddContent(94, " This stops it and deletes its folder there (");
                builder.AddContent(95, s.Dir);
                builder.AddContent(96, "), with every world it has played. It can't be undone.");
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n");

                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "class", "btn danger");
                builder.AddAttribute(100, "disabled", busy);
                // Runs the "uninstall" command. Run forgets the server locally and closes this box
                // only when the result is Ok.
                builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveIt(s)));
                builder.AddContent(102, "Remove it and its worlds");
                builder.CloseElement();
                builder.AddMarkupContent(103, "\n");

                builder.OpenElement(104, "button");
                builder.AddAttribute(105, "class", "btn ghost");
                builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Drops the entry locally without any SSH call or Ready check, so the machine
                    // keeps its install and worlds.
                    Remote.Forget(s.Id);
                    _confirmRemove = null;
                    Refresh();
                }));
                builder.AddContent(107, "Only forget it here");
                builder.CloseElement();
                builder.AddMarkupContent(108, "\n");

                builder.OpenElement(109, "button");
                builder.AddAttribute(110, "class", "btn ghost");
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmRemove = null; }));
                builder.AddContent(112, "Cancel");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(113, "h2");
        // The heading wording follows whether any server is listed yet.
        builder.AddContent(114, _servers.Count == 0 ? "Install a server" : "Install another server");
        builder.CloseElement();
        builder.AddMarkupContent(115, "\n");

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "two");
        builder.OpenElement(118, "label");
        builder.AddContent(119, "Name ");
        builder.OpenElement(120, "input");
        // maxlength limits only what the browser lets the user type; the binder accepts any
        // string.
        builder.AddAttribute(121, "maxlength", "60");
        builder.AddAttribute(122, "placeholder", "My server");
        builder.AddAttribute(123, "value", BindConverter.FormatValue(_new.Name));
        builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _new.Name = v, _new.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n");
        builder.OpenElement(126, "label");
        builder.AddContent(127, "Address ");
        builder.OpenElement(128, "input");
        builder.AddAttribute(129, "placeholder", "203.0.113.7 or server.example.com");
        builder.AddAttribute(130, "value", BindConverter.FormatValue(_new.Host));
        builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _new.Host = v, _new.Host));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(132, "\n");

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "two");
        builder.OpenElement(135, "label");
        builder.AddContent(136, "Username ");
        builder.OpenElement(137, "input");
        builder.AddAttribute(138, "placeholder", "the SSH account");
        builder.AddAttribute(139, "value", BindConverter.FormatValue(_new.User));
        builder.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _new.User = v, _new.User));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(141, "\n");
        builder.OpenElement(142, "label");
        builder.AddContent(143, "SSH port ");
        builder.OpenElement(144, "input");
        builder.AddAttribute(145, "type", "number");
        // min and max limit only the browser's control; the int binder itself enforces no range.
        builder.AddAttribute(146, "min", "1");
        builder.AddAttribute(147, "max", "65535");
        // Invariant culture makes the number field format and parse plain digits whatever the UI
        // culture is.
        builder.AddAttribute(148, "value", BindConverter.FormatValue(_new.SshPort, CultureInfo.InvariantCulture));
        builder.AddAttribute(149, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _new.SshPort = v, _new.SshPort, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(150, "\n");

        builder.OpenElement(151, "label");
        builder.AddAttribute(152, "class", "check");
        builder.OpenElement(153, "input");
        builder.AddAttribute(154, "type", "radio");
        builder.AddAttribute(155, "name", "auth");
        // Both radios share the name "auth". checked follows _useKey, and each onchange sets it
        // directly.
        builder.AddAttribute(156, "checked", _useKey);
        builder.AddAttribute(157, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _useKey = true; }));
        builder.CloseElement();
        builder.AddContent(158, " ");
        builder.AddMarkupContent(159, "<span>A key file</span>");
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n");

        builder.OpenElement(161, "label");
        builder.AddAttribute(162, "class", "check");
        builder.OpenElement(163, "input");
        builder.AddAttribute(164, "type", "radio");
        builder.AddAttribute(165, "name", "auth");
        builder.AddAttribute(166, "checked", !_useKey);
        builder.AddAttribute(167, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _useKey = false; }));
        builder.CloseElement();
        builder.AddContent(168, " ");
        builder.AddMarkupContent(169, "<span>A password (never saved: asked for again each time Brinobex starts)</span>");
        builder.CloseElement();

        // Only one of the two credential fields is rendered. The password one binds the same
        // _password as the card prompts.
        if (_useKey)
        {
            builder.OpenElement(170, "label");
            builder.AddContent(171, "Key file on this PC ");
            builder.OpenElement(172, "input");
            // KeyHint is only a placeholder and is never copied into KeyPath, so an untouched
            // field stays as it was.
            builder.AddAttribute(173, "placeholder", KeyHint);
            builder.AddAttribute(174, "value", BindConverter.FormatValue(_new.KeyPath));
            builder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _new.KeyPath = v, _new.KeyPath));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddContent(176, " ");
            builder.AddMarkupContent(177, "<small class=\"muted\">the private key, e.g. in your .ssh folder (one without a passphrase)</small>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(178, "label");
            builder.AddContent(179, "Password ");
            builder.OpenElement(180, "input");
            builder.AddAttribute(181, "type", "password");
            builder.AddAttribute(182, "autocomplete", "off");
            builder.AddAttribute(183, "value", BindConverter.FormatValue(_password));
            builder.AddAttribute(184, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _password = v, _password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(185, "details");
        builder.AddMarkupContent(186, "<summary>More</summary>\n");
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "two");
        builder.OpenElement(189, "label");
        builder.AddContent(190, "Game port ");
        builder.OpenElement(191, "input");
        builder.AddAttribute(192, "type", "number");
        // The game port field allows 1024 up to 65535 in the browser, a narrower range than the
        // SSH port field.
        builder.AddAttribute(193, "min", "1024");
        builder.AddAttribute(194, "max", "65535");
        builder.AddAttribute(195, "value", BindConverter.FormatValue(_new.GamePort, CultureInfo.InvariantCulture));
        builder.AddAttribute(196, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _new.GamePort = v, _new.GamePort, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(197, "\n");
        builder.OpenElement(198, "label");
        builder.AddContent(199, "Folder there ");
        builder.OpenElement(200, "input");
        builder.AddAttribute(201, "value", BindConverter.FormatValue(_new.Dir));
        builder.AddAttribute(202, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _new.Dir = v, _new.Dir));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(203, "\n");
        builder.OpenElement(204, "label");
        builder.AddContent(205, "Package from this PC ");
        builder.OpenElement(206, "input");
        builder.AddAttribute(207, "placeholder", "optional: a brinobex-linux.tar.gz");
        // Optional local path to a package. Install checks that it exists before connecting.
        builder.AddAttribute(208, "value", BindConverter.FormatValue(_package));
        builder.AddAttribute(209, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _package = v, _package));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(210, "\n");
        builder.AddMarkupContent(211, "<small class=\"muted\">Empty: the server downloads the latest version from the update site.</small>");
        builder.CloseElement();
        builder.CloseElement();

        // Only Install sets _error, and Install clears it again at the start of each attempt.
        if (_error != null)
        {
            builder.OpenElement(212, "div");
            builder.AddAttribute(213, "class", "alert");
            builder.AddContent(214, _error);
            builder.CloseElement();
        }
        // Filled from the install progress callback and cleared in Install's finally block.
        if (_progress != null)
        {
            builder.OpenElement(215, "p");
            builder.AddAttribute(216, "class", "progress-note");
            builder.AddMarkupContent(217, "<span class=\"dots\"><i></i><i></i><i></i></span> ");
            builder.AddContent(218, _progress);
            builder.CloseElement();
        }

        builder.OpenElement(219, "button");
        builder.AddAttribute(220, "class", "btn primary");
        // Disabled while any server call or install is running, which also stops a second install
        // from starting from this page.
        builder.AddAttribute(221, "disabled", _busy != null || _installing);
        builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Install));
        builder.AddContent(223, "Install and start");
        builder.CloseElement();
        builder.AddMarkupContent(224, "\n");
        builder.AddMarkupContent(225, "<p class=\"muted small-note\">It installs in its own folder in that account's home, with no root needed, and starts again by itself after a reboot. The first time, the server's host key is remembered; if it ever changes, Brinobex won't connect.</p>");

        builder.CloseElement();
    }

    /// <summary>
    /// The list is loaded once here; after that, handlers call Refresh when they change it.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Refresh();
    }

    /// <summary>
    /// Called after a save, a forget or a successful uninstall, so the cards match what Remote
    /// holds.
    /// </summary>
    private void Refresh() => _servers = Remote.List();

    /// <summary>
    /// Validates and normalizes the form, hands the password to Remote, and awaits InstallAsync
    /// with progress updates. On success it saves the server and resets the form; on failure or
    /// exception it forgets the unsaved id.
    /// </summary>
    private async Task Install()
    {
        _error = null;
        // In key mode the password is not used, and in password mode a key path typed earlier is
        // dropped so it is not saved.
        if (!_useKey) _new.KeyPath = "";
        _new.Name = _new.Name.Trim().Length > 0 ? _new.Name.Trim() : _new.Host.Trim();
        _new.Host = _new.Host.Trim();
        _new.User = _new.User.Trim();
        // Strips surrounding quotes from a pasted path. For example, ` "C:\k\id" ` trims to
        // `"C:\k\id"` and then to `C:\k\id`.
        _new.KeyPath = _new.KeyPath.Trim().Trim('"');

        // Check returns a message to show, or null when the server passes.
        var invalid = RemoteServers.Check(_new);
        if (invalid != null) { _error = invalid; return; }

        // The password is required only in password mode; key mode skips this check.
        if (!_useKey && _password.Length == 0) { _error = "The password, please."; return; }

        // Quotes are stripped the same way here, and existence is checked on this PC before any
        // connection is made.
        var package = _package.Trim().Trim('"');
        if (package.Length > 0 && !File.Exists(package)) { _error = $"There's no package at {package}."; return; }

        // Passed under the not-yet-saved Id so that InstallAsync can sign in. Both failure paths
        // below forget it again if the id was never saved.
        if (!_useKey) Remote.RememberPassword(_new.Id, _password);
        // The "new" marker disables the install button through _busy != null, while the cards
        // compare _busy only with their own ids.
        _busy = "new";
        _installing = true;
        try
        {
            var result = await Remote.InstallAsync(_new, package.Length > 0 ? package : null,
                new Progress<string>(p => { _progress = p; InvokeAsync(StateHasChanged); }));
            if (!result.Ok)
            {
                _error = $"The install didn't finish: {result.Message}";
                // A new server that didn't install: drop what was remembered for it.
                if (!_servers.Any(x => x.Id == _new.Id)) Remote.Forget(_new.Id);
                return;
            }
            // Saving only after success means a failed install leaves no saved entry.
            Remote.Save(_new);
            _status[_new.Id] = $"✓ Installed and running (version {result.Version}). Manage it to set up its worlds.";
            _new = new();
            // Clears the password and package together with the form, so the next install starts
            // empty.
            _password = _package = "";
            Refresh();
        }
        catch (Exception e)
        {
            // Socket, SSH and timeout errors become text through Explain, with the same
            // forget-if-unsaved cleanup as a failed result.
            _error = Explain(e);
            if (!_servers.Any(x => x.Id == _new.Id)) Remote.Forget(_new.Id);
        }
        finally
        {
            // The finally block also runs after the early return on a failed result, so the button
            // and progress note always reset.
            _busy = null;
            _installing = false;
            _progress = null;
        }
    }

    /// <summary>
    /// Each button maps to a command string for Remote.RunAsync; removing sends "uninstall".
    /// </summary>
    private Task StatusOf(RemoteServer s) => Run(s, "status");
    private Task StartIt(RemoteServer s) => Run(s, "start");
    private Task StopIt(RemoteServer s) => Run(s, "stop");
    private Task UpdateIt(RemoteServer s) => Run(s, "update");
    private Task RemoveIt(RemoteServer s) => Run(s, "uninstall");

    /// <summary>
    /// Sends one command to a server and turns the result into that server's status note. A
    /// successful uninstall also forgets the server locally.
    /// </summary>
    private async Task Run(RemoteServer s, string command)
    {
        // When the password is missing, Ready has already written a note asking for it.
        if (!Ready(s)) return;
        _busy = s.Id;
        // A placeholder note that shows until the answer comes back.
        _status[s.Id] = command == "update" ? "Updating…" : command == "uninstall" ? "Removing…" : "…";
        try
        {
            var r = await Remote.RunAsync(s, command);
            // A failure shows ✕ with the message, and a successful uninstall shows "Removed".
            // Otherwise the state is shown with the version, if one came back. For example,
            // "running" with "1.4" reads "● Running · version 1.4".
            _status[s.Id] = !r.Ok ? $"✕ {r.Message}"
                : command == "uninstall" ? "Removed from the server."
                : State(r.State) + (r.Version.Length > 0 ? $" · version {r.Version}" : "");
            // Only a successful uninstall forgets the server here; a failed one keeps the entry
            // and its card.
            if (command == "uninstall" && r.Ok)
            {
                Remote.Forget(s.Id);
                _confirmRemove = null;
                Refresh();
            }
        }
        catch (Exception e) { _status[s.Id] = $"✕ {Explain(e)}"; }
        finally { _busy = null; }
    }

    /// <summary>
    /// Asks Remote for a manage URL, passing this app's base URI, and then sends the browser there.
    /// </summary>
    private async Task Manage(RemoteServer s)
    {
        // Same gate as Run: no URL is requested while a needed password is missing.
        if (!Ready(s)) return;
        _busy = s.Id;
        _status[s.Id] = "Opening a tunnel to the server…";
        try
        {
            // The trailing slash is dropped from the base URI before it is passed.
            var url = await Remote.ManageLinkAsync(s, Nav.BaseUri.TrimEnd('/'));
            // forceLoad makes the browser load the URL as a new page instead of using in-app
            // routing. That is why _busy is cleared only on failure.
            Nav.NavigateTo(url, forceLoad: true);
        }
        catch (Exception e) { _status[s.Id] = $"✕ {Explain(e)}"; _busy = null; }
    }

    /// <summary>True when this server is usable now; asks for the password otherwise.</summary>
    private bool Ready(RemoteServer s)
    {
        // Servers that need no password pass straight through, and _password is left untouched.
        if (!Remote.NeedsPassword(s)) return true;
        // Without a typed password, the card asks for one and the action stops.
        if (_password.Length == 0) { _status[s.Id] = $"The password for {s.User}, please."; return false; }
        Remote.RememberPassword(s.Id, _password);
        _password = ""; // off the page: from here on only RememberPassword holds it
        return true;
    }

    /// <summary>
    /// Maps the state words that Run gets back to marked labels; any other word is shown unchanged.
    /// </summary>
    private static string State(string s) => s switch
    {
        "running" => "● Running",
        "starting" => "◌ Starting",
        "stopped" => "○ Stopped",
        "missing" => "Not installed there",
        _ => s,
    };

    /// <summary>
    /// The arms are tested top to bottom. The SSH.NET authentication and timeout exceptions derive
    /// from SshException, so they come before the general passphrase arm, and anything else shows
    /// its raw message.
    /// </summary>
    private static string Explain(Exception e) => e switch
    {
        SshAuthenticationException => "The server didn't accept that sign-in (username, key or password).",
        System.Net.Sockets.SocketException => "Couldn't reach the server: check its address and SSH port.",
        SshOperationTimeoutException => "The server took too long to answer.",
        SshException when e.Message.Contains("passphrase", StringComparison.OrdinalIgnoreCase) =>
            "That key file has a passphrase: use one without, or a password.",
        _ => e.Message,
    };
}
