/*
 * Holds the per-instance state of the page component served at the /packs/{Id} route, which
 * inherits from GameComponent.
 */
using Brinobex.Game.Packs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Brinobex.Components.Pages;

[Route("/packs/{Id}")]
public partial class PackEditor : GameComponent
{
    private SettingPack _pack;
    private object _openItem;
    private string _scenarioError;
    private string _aiBusy;
    private string _aiError;
    /// <summary>
    /// Starts as null; a CancellationTokenSource lets code holding its token be signalled to stop.
    /// </summary>
    private CancellationTokenSource _aiCts;
    private bool _uploadingMusic;
    private string _musicError;
    private int _pictureVersion;
}
