/*
 * Compile-time constants: a version label and two SHA-256 hex digests.
 */
namespace Pelnetec.Unified {
  public static class UnifiedInfo {
    public const string Version = "0.1.39-topbar1";
    public const string FrameworkSha256 = "0a3a390c47e639d0f7fc65b21195fee6b7f65b066f80f70c60fab191d14b7e40";
    public const string WebViewSha256 = "45769d66809a9652050f8a91ab5329881b65cc4123fe7c733841deefbef91bf6";
  }
}
