namespace LanteNo.Launcher.Core;

/// <summary>
/// A manifest together with whether only its launcher-self part is to be applied.
/// </summary>
public sealed record VerifiedManifest(Manifest Manifest, bool SelfUpdateOnly);
