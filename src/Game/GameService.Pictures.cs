using Brinobex.Game.Packs;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public sealed partial class GameService
{
    /// <summary>Pictures are optional, switched on in the model settings.</summary>
    public bool PicturesOn => _settings.Llm.Pictures;
    /// <summary>A character may attach their own picture to a post.</summary>
    public bool CharactersPostPictures => PicturesOn && CanPaint();

    /// <summary>A post's picture: one the player uploaded, or one described to be painted.</summary>
    private Picture? MakePicture(GameState g, PictureDraft? d, string authorId)
    {
        // With pictures off, every draft yields null, uploads included.
        if (d is null || d.IsEmpty || !PicturesOn) return null;
        var pic = new Picture { AuthorId = authorId, Day = g.Day };
        if (d.IsUpload)
        {
            pic.Uploaded = true;
            pic.Note = Prompts.Clip((d.Note ?? "").Trim(), 300);
            // A failed save drops the whole picture; the post still goes out without it.
            return PictureFiles.Save(g.Id, pic, d.Jpeg) ? pic : null;
        }
        // Asked to paint but unable: the picture fails quietly — naming it beside the
        // words never punishes the words.
        if (!CanPaint()) return null;
        // Painted pictures get only a description here; the file is filled in later by
        // PicturePainted.
        pic.Description = Prompts.Clip(d.Paint.Trim(), 400);
        return pic;
    }

    /// <summary>The picture a character means to share: the name they put on it
    /// ([[pic:chicken needs an umbrella]], or an attach field that isn't just a word
    /// or two), described in the post.</summary>
    private Picture? Attach(GameState g, NpcUser u, ref string text, string field)
    {
        if (!CharactersPostPictures) return null;
        // An attach field that reads like a sentence wins over a tag in the words.
        var picture = PictureFiles.TakeInline(ref text);
        var fromField = Prompts.CleanGenerated(field);
        // A field of 8 or more cleaned characters wins; the inline tag is still stripped from the
        // text either way.
        return CharacterPicture(g, u, fromField.Length >= 8 ? fromField : picture);
    }

    /// <summary>A character's picture from its described subject: named inline by its
    /// own words, or in a picture field. Nothing describable means no picture; each
    /// account keeps a few per day.</summary>
    private Picture? CharacterPicture(GameState g, NpcUser u, string description)
    {
        var d = Prompts.CleanGenerated(description);
        // Under 8 characters is treated as nothing describable.
        if (d.Length < 8 || !CharactersPostPictures) return null;
        var today = PictureFiles.All(g).Where(p => p.Day == g.Day && !g.IsPlayer(p.AuthorId)).ToList();
        // Limits count only non-player pictures today: 3 per account and 30 in all; the 31st is
        // refused.
        if (today.Count(p => p.AuthorId == u.Id) >= MaxCharacterPicturesPerDay || today.Count >= MaxWorldPicturesPerDay) return null;
        _log.LogInformation("@{Handle} attaches a picture: {Description}", u.Handle, Prompts.Clip(d, 100));
        return new Picture { AuthorId = u.Id, Day = g.Day, Description = Prompts.Clip(d, 400) };
    }

    /// <summary>Give each new uploaded picture the words a person who cannot see hears:
    /// a multimodal round trip each.</summary>
    private async Task DescribePicturesAsync(GameState g, IEnumerable<Picture> pictures, CancellationToken ct = default)
    {
        // Snapshotted, because the awaits below release the thread while others may change the
        // source.
        foreach (var p in pictures.ToList())
        {
            if (p is null || !p.NeedsDescribing) continue;
            byte[] bytes;
            // A missing or unreadable file is marked tried so it is not retried every pass.
            try { bytes = await File.ReadAllBytesAsync(PictureFiles.PathOf(g.Id, p), ct); }
            catch (IOException) { p.DescribeTried = true; continue; }
            // The context the picture is described in, read under the lock.
            string context;
            // Only the prompt is built under the lock; the model call runs outside it so the game
            // isn't held during the round trip.
            lock (Sync) context = Prompts.DescribePicture(g, p);
            var look = await _llm.DescribePictureAsync(bytes, context, ct);
            // A reply asking to try again leaves the picture pending for the next pass.
            if (!look.TryAgain) p.DescribeTried = true;
            if (!string.IsNullOrWhiteSpace(look.Description))
                lock (Sync) p.Description = Prompts.Clip(Prompts.CleanGenerated(look.Description), 700);
            if (!string.IsNullOrWhiteSpace(look.Description))
                _log.LogInformation("Picture described: {Description}", Prompts.Clip(p.Description, 160));
        }
    }

    public void PicturePainted(GameState g, string pictureId, string? file)
    {
        lock (Sync)
            foreach (var p in PictureFiles.All(g).Where(p => p.Id == pictureId))
            {
                // No file means the painting failed.
                if (file is not null) p.File = file; else p.Failed = true;
            }
        // Saves only when the game is still the current one; a replaced state is not written over
        // it.
        if (ReferenceEquals(g, State)) SaveNow();
        Notify();
    }

    public List<Picture> PicturesToPaint()
    {
        lock (Sync)
            return State is { } g
                ? PictureFiles.All(g).Where(p => p.NeedsPainting).GroupBy(p => p.Id).Select(x => x.First()).ToList()
                : [];
    }

    /// <summary>An account's place known: players until they leave, main characters
    /// while living in a village. Pool characters stay off the map.</summary>
    internal static bool Located(GameState g, string id)
    {
        var p = g.PlayerById(id);
        if (p is { Left: false }) return true;
        var user = g.Users.GetValueOrDefault(id);
        return user is { IsMain: true, Left: false };
    }

    /// <summary>Where an account is on the map, filed the first time: where they live,
    /// where they start; a placement left pointing at a place the grid no longer holds
    /// settles them at home again. Null when nothing is filed (no map, or nowhere known
    /// to live) — callers keep the written place as the whole truth.</summary>
    internal static Whereabouts? WhereOf(GameState g, string id)
    {
        var map = g.Map;
        if (map is null || !Located(g, id)) return null;
        if (!map.People.TryGetValue(id, out var w)) w = null;
        // A placement whose place still exists is returned as is; otherwise it is repaired below.
        if (w is not null && map.Place(w.PlaceId) is not null) return w;
        w ??= new();
        // A home stored in an earlier region than the town now has is gone: fresh homes.
        if (map.Place(w.HomeId) is null) { w.HomeId = ""; w.HomeGiven = false; }
        if (w.HomeId.Length == 0) Rehome(g, id, w);
        // Without a home, the first place of the start map is used; an empty id means none, and
        // null is returned.
        w.PlaceId = w.HomeId.Length > 0 ? w.HomeId : (map.StartMap?.Places.FirstOrDefault()?.Id ?? "");
        map.People[id] = w;
        var where = map.Place(w.PlaceId);
        // A home or start place the account may not enter moves them to a fallback, if there is
        // one.
        if (where is not null && !CanEnter(g, id, where))
            w.PlaceId = FallbackPlace(g, id)?.Id ?? w.PlaceId;
        return map.Place(w.PlaceId) is not null ? w : null;
    }
}
