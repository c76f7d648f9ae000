using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Fensavik.Tests;

internal static class TestPackage
{
  public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
  public static string PublicKeyPem => Key.ExportSubjectPublicKeyInfoPem();

  public static byte[] Sign(byte[] data) => Key.SignData(data, HashAlgorithmName.SHA256);

  /// <summary>Start <paramref name="listener"/> on a free port of 127.0.0.1 and return its URL.</summary>
  public static string Listen(HttpListener listener)
  {
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
    probe.Stop();
    listener.Prefixes.Add(url);
    listener.Start();
    return url;
  }

  /// <summary>Write a signed container; <paramref name="signer"/> and <paramref name="tamper"/> make it invalid.</summary>
  public static string Create(string directory, string applicationId, string releaseVersion, string? target,
    IReadOnlyDictionary<string, string> files, ECDsa? signer = null, bool tamper = false)
  {
    var payload = Zip(files.ToDictionary(file => file.Key, file => Encoding.UTF8.GetBytes(file.Value)));
    var metadata = Encoding.UTF8.GetBytes($$$"""
      {"formatVersion":1,"applicationId":"{{{applicationId}}}","releaseVersion":"{{{releaseVersion}}}",{{{(target is null ? "" : $"\"target\":\"{target}\",")}}}"payload":{"length":{{{payload.Length}}},"sha256":"{{{Convert.ToHexStringLower(SHA256.HashData(payload))}}}"}}
      """);
    if (tamper) payload[^1] ^= 1;
    var path = Path.Combine(directory, PackageFileName.Create(new PackageIdentity(applicationId, releaseVersion, target)));
    File.WriteAllBytes(path, Zip(new()
    {
      ["metadata.json"] = metadata,
      ["metadata.sig"] = (signer ?? Key).SignData(metadata, HashAlgorithmName.SHA256),
      ["payload.zip"] = payload
    }));
    return path;
  }

  private static byte[] Zip(Dictionary<string, byte[]> entries)
  {
    using var stream = new MemoryStream();
    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
      foreach (var (name, data) in entries)
        using (var entry = zip.CreateEntry(name).Open()) entry.Write(data);
    return stream.ToArray();
  }
}
