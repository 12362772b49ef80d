/*
 * Carries out the page's actions: it tests ComfyUI, saves picture settings, lists and tests chat
 * models, and saves chat settings. Each handler works on the copies in _img and _llm and writes
 * them through Store. Results go into _imgStatus/_imgOk or _status/_ok for the render code to
 * show.
 */
using Brinobex.Game;
using Brinobex.Game.Runtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Diagnostics;

namespace Brinobex.Components.Pages;

/// <summary>The other half of Settings: ComfyUI pictures, listing the server's models, saving
/// and the connection test.</summary>
public partial class Settings
{
    async Task TestComfy()
    {
        // _imgTesting keeps the Test button disabled while both server calls run, and finally
        // clears it even when one of them throws.
        _imgTesting = true;
        _imgStatus = null;
        try
        {
            var info = await Comfy.TestAsync(_img);
            _checkpoints = await Comfy.ListCheckpointsAsync(_img);
            // Only an empty choice is filled in, with the first checkpoint listed, so a checkpoint
            // already chosen survives a later test.
            if (string.IsNullOrEmpty(_img.Checkpoint) && _checkpoints.Count > 0)
                _img.Checkpoint = _checkpoints[0];
            _imgStatus = $"✓ {info} · {_checkpoints.Count} checkpoint(s)";
            _imgOk = true;
        }
        catch (Exception ex)
        {
            _imgStatus = "✗ Couldn't reach ComfyUI: " + ex.Message;
            _imgOk = false;
        }
        finally
        {
            _imgTesting = false;
        }
    }

    void SaveImages()
    {
        // The argument says whether the built-in engine paints the pictures; when
        // MissingCheckpoint reports true, nothing is saved.
        if (_img.MissingCheckpoint(_rt.BuiltInAi && _rt.BuiltInPictures))
        { _imgStatus = "Choose a checkpoint first (press Test to list them)."; _imgOk = false; return; }
        Store.Save(_img);
        _imgStatus = _img.Enabled
            ? "Saved. Pictures will start appearing in the background."
            : "Saved. Picture generation is off.";
        _imgOk = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // This runs after the first render, so the page appears without waiting on either
            // server. quiet stops a failed listing from posting a status, and a failed checkpoint
            // listing just leaves the list empty.
            await LoadModels(quiet: true);
            try { _checkpoints = await Comfy.ListCheckpointsAsync(_img); } catch { }
            // OnAfterRenderAsync does not render on its own, so the fetched lists only appear
            // after this call.
            StateHasChanged();
        }
    }

    /// <summary>
    /// The parameterless form is used by the Fetch models button, and it reports its result.
    /// </summary>
    Task LoadModels() => LoadModels(quiet: false);

    async Task LoadModels(bool quiet)
    {
        try
        {
            _models = await Llm.ListModelsAsync(_llm);
            if (!quiet)
            {
                _status = $"Found {_models.Count} models.";
                _ok = true;
            }
        }
        catch (Exception ex)
        {
            if (!quiet)
            {
                _status = "Couldn't list models: " + ex.Message;
                _ok = false;
            }
        }
    }

    async Task Save()
    {
        // PicturesChosen is set once the pictures switch differs from the stored value.
        if (_llm.Pictures != Store.Llm.Pictures) _llm.PicturesChosen = true;
        Store.Save(_llm);
        _status = "Saved.";
        _ok = true;
        // The built-in engine only reads its vision file when it starts
        if (Runtime.VisionNeedsRestart)
        {
            _status = "Saved. Restarting the AI engine so it can see pictures…";
            StateHasChanged();
            await Runtime.RestartAsync();
        }
    }

    async Task Test()
    {
        _testing = true;
        _status = "Asking the model to say hello…";
        _ok = true;
        StateHasChanged();
        if (_llm.Pictures != Store.Llm.Pictures) _llm.PicturesChosen = true;
        // ChatJsonAsync takes no settings, unlike ListModelsAsync, so the edited values are stored
        // before asking.
        Store.Save(_llm);
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await Llm.ChatJsonAsync<DmReplyResult>(
                "You are a friendly test bot. " + Prompts.JsonRule,
                "Return JSON with reply (a one-sentence greeting), relationshipDelta (0) and memory (empty).");
            _status = $"✓ {sw.Elapsed.TotalSeconds:0.0}s — \"{result.Reply}\"";
            _ok = true;
        }
        catch (Exception ex)
        {
            _status = "✗ " + ex.Message;
            _ok = false;
        }
        finally
        {
            _testing = false;
        }
    }
}
