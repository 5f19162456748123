/*
 * Plain data types: AdaptiveState holds a format number, hashes, version, a preference and a list
 * of AdaptiveFile records. Each record keeps a path, original and installed hashes and an existed
 * flag.
 */
using System.Collections.Generic;

namespace StudioLanguageInstaller {
    public sealed class AdaptiveState { public int Format=2; public string Fingerprint; public string CatalogHash; public string StudioVersion; public bool PreferenceExisted; public string Preference; public List<AdaptiveFile> Files=new List<AdaptiveFile>(); }
    public sealed class AdaptiveFile { public string Path; public string OriginalHash; public string InstalledHash; public bool Existed; }
    sealed class AdaptivePlan { public string Path; public string NewFile; public string Original; public bool Existed; public string Before; public string After; }
}
