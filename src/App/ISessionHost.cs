/*
 * Describes what the app needs from a running session: licence and seat state, the scene library
 * and current scene, the visual to show, lifecycle calls such as pausing, resuming and closing,
 * and async queries for the on-air title, the company check and saving a capture. Several members
 * have default bodies that do nothing or return fixed values, so an implementer supplies them only
 * when it needs other behaviour.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App2;
using Catalog;
using Licensing;
using Windows.UI.Composition;

namespace App;

internal interface ISessionHost
{
    LicenseState? Licence { get; }
    bool CompanyNoSeat { get; }
    bool Live { get; }
    bool Painted { get; }
    bool Starting { get; }

    SceneLibrary Library { get; }
    SceneDefinition Current { get; }
    IReadOnlyList<EffectDefinition> Events { get; }
    Visual SceneVisual { get; }

    void Initialize();
    void Shutdown();
    void SetTitle(string title);
    void OpenSession(string name, Setting setting, string license);
    void SetVisible(bool visible);
    void Pause();
    bool TryHandleEvent(EffectDefinition effect, bool settled, long now);
    void SetMuted(bool muted);
    void RunOnUiThread(Action action);
    void Resume();
    ActivationResult? GetLicenceFor(string key);
    ActivationResult? GetCurrentLicence();
    void Refresh();

    (byte, byte)? PendingEditions { get; }
    bool HoldsNonSeatPro { get; }
    int Fps { get; }
    string OnAir { get; }

    Task<string> GetOnAirTitleAsync();
    Task<bool> CheckCompanyAsync();
    void SelectCamera(string camera);
    void Stop();
    Task<string> SaveAsync(CaptureRequest request);
    void Close();
    Action<string> PresentEnded { set; }

    public void SetCompact(bool compact)
    {
    }

    public void SetFullscreen(bool fullscreen)
    {
    }

    /// <summary>
    /// The default accessors drop every handler, so subscribers here are never called unless an
    /// implementer provides its own event.
    /// </summary>
    public event Action<string> EventRefused
    {
        add { }
        remove { }
    }

    public string GetStatusText() => null;

    public bool Resting => false;

    public bool InCall => false;

    public bool IsReady() => true;
}
