namespace MelnoVel.Core.Data;

/// <summary>
/// Adaptateur cloud du **même** coffre, pas un second mécanisme de sauvegarde.
/// Le pont n'utilise que ces trois opérations, quel que soit le service.
/// </summary>
public interface ICloudStore
{
    Task<CloudInfo> InfoAsync();
    Task<byte[]> DownloadAsync();
    /// <summary>
    /// It sends the version the data was based on, along with the device name.
    /// </summary>
    Task<long> UploadAsync(byte[] data, long baseVersion, string device);
}
