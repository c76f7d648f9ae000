/*
 * Parses release-package metadata JSON into a PackageMetadata record and checks it strictly. Read
 * rejects a leading byte-order mark, forces strict UTF-8 decoding and parses with a depth limit of
 * 4. It then calls ValidateObject on the root and on payload before checking the format version,
 * length and hash. Failures of the listed library exception types, including those from the
 * file-name check, are rethrown as InvalidDataException, while this class's own
 * InvalidDataException errors pass through unwrapped.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Fensavik;

internal static class PackageJson
{
	/// This UTF-8 encoder rejects malformed code points.
	private static readonly UTF8Encoding Utf8 = new(false, true);

	internal static PackageMetadata Read(byte[] bytes)
	{
		// JSON must be UTF-8 and free of a byte-order mark (BOM).
		if (bytes.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
		{
			throw new InvalidDataException("Metadata must be UTF-8 without a byte-order mark.");
		}

		try
		{
			// The decoded string is discarded; decoding only makes malformed UTF-8 throw
			// DecoderFallbackException, which the catch below rewraps.
			_ = Utf8.GetString(bytes);
			using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
			var root = document.RootElement;
			// Target is allowed but not required, so it is read with TryGetProperty below.
			ValidateObject(root, ["formatVersion", "applicationId", "releaseVersion", "target", "payload"], ["formatVersion", "applicationId", "releaseVersion", "payload"]);
			var format = root.GetProperty("formatVersion");

			// A non-number value makes TryGetInt32 throw InvalidOperationException, which ends up
			// as "Invalid package metadata."
			if (!format.TryGetInt32(out var formatVersion) || formatVersion != 1)
			{
				throw new InvalidDataException("Unsupported package format.");
			}

			var payload = root.GetProperty("payload");
			ValidateObject(payload, ["length", "sha256"], ["length", "sha256"]);
			var length = payload.GetProperty("length");

			if (!length.TryGetInt64(out var totalBytes) || totalBytes < 0)
			{
				throw new InvalidDataException("Payload length must be a nonnegative 64-bit integer.");
			}

			var sha256 = ReadString(payload.GetProperty("sha256"));

			// Only the characters 0-9 and a-f pass, so a 64-character hash containing 'A' is
			// rejected.
			if (sha256.Length != 64 || sha256.Any(c => !char.IsAsciiDigit(c) && c is < 'a' or > 'f'))
			{
				throw new InvalidDataException("Payload SHA-256 must be 64 lowercase hexadecimal characters.");
			}

			var package = new PackageMetadata
			{
				FormatVersion = formatVersion,
				ApplicationId = ReadString(root.GetProperty("applicationId")),
				ReleaseVersion = ReadString(root.GetProperty("releaseVersion")),
				Target = root.TryGetProperty("target", out var target) ? ReadString(target) : null,
				Payload = new PayloadMetadata
				{
					Length = totalBytes,
					Sha256 = sha256
				}
			};

			// This validates the exact release file name.
			PackageFileName.Create(package);
			return package;
		}
		catch (Exception exception) when (exception is JsonException or DecoderFallbackException or ArgumentException or FormatException or InvalidOperationException)
		{
			throw new InvalidDataException("Invalid package metadata.", exception);
		}
	}

	private static string ReadString(JsonElement element)
	{
		if (element.ValueKind != JsonValueKind.String)
		{
			throw new InvalidDataException("Metadata string fields must contain strings.");
		}

		// The ValueKind check guarantees GetString returns a non-null value here.
		return element.GetString()!;
	}

	private static void ValidateObject(JsonElement value, string[] allowed, string[] required)
	{
		if (value.ValueKind != JsonValueKind.Object)
		{
			throw new InvalidDataException("Expected a metadata object.");
		}

		var names = new HashSet<string>(StringComparer.Ordinal);

		foreach (var property in value.EnumerateObject())
		{
			// Matching is ordinal, so "Payload" counts as unknown. A repeated key fails on the
			// second Add.
			if (!allowed.Contains(property.Name, StringComparer.Ordinal) || !names.Add(property.Name))
			{
				throw new InvalidDataException("Duplicate or unknown metadata property: " + property.Name);
			}
		}

		// This check runs only after every property has been seen.
		if (required.Any(name => !names.Contains(name)))
		{
			throw new InvalidDataException("Required metadata properties are missing.");
		}
	}
}
