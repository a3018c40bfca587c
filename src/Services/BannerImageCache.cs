/*
 * Loads banner images by URL and shares one task per URL, so concurrent and later callers get the
 * same result. Each load runs on the thread pool. It first reads a disk copy named by the URL's
 * SHA-256. Otherwise it downloads the image with a 2 MiB cap. It then checks the leading bytes for
 * a PNG or JPEG signature and decodes them into a frozen bitmap. Downloaded bytes are written to
 * disk only after decoding succeeds. Any failure returns null and drops the URL's task, so a later
 * call retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ro3.Launcher.Services;

public static class BannerImageCache
{
	// Hard ceiling enforced while downloading, not just via Content-Length: a server
	// or redirect target that omits that header must still not be buffered
	// unbounded.
	private const int MaxImageBytes = 2 * 1024 * 1024;
	private const string CacheFolder = "banners";

	private static readonly HttpClient Client = CreateClient();
	private static readonly object Gate = new();
	/// <summary>
	/// Successful tasks stay here for the life of the process, so a URL that loaded once is served
	/// from memory without reading the disk again.
	/// </summary>
	private static readonly Dictionary<string, Task<ImageSource?>> InFlight = new(StringComparer.Ordinal);

	private static HttpClient CreateClient()
	{
		var http = new HttpClient(new HttpClientHandler
		{
			AllowAutoRedirect = true,
			MaxAutomaticRedirections = 3,
			UseCookies = false,
			UseDefaultCredentials = false,
		});
		http.Timeout = TimeSpan.FromSeconds(6);
		http.DefaultRequestHeaders.Accept.ParseAdd("image/png, image/jpeg");
		return http;
	}

	public static Task<ImageSource?> LoadAsync(string url)
	{
		if (string.IsNullOrEmpty(url))
		{
			return Task.FromResult<ImageSource?>(null);
		}

		lock (Gate)
		{
			if (InFlight.TryGetValue(url, out var existing))
			{
				return existing;
			}

			// The worker's Forget call needs Gate, which this thread still holds, so a fast
			// failure cannot remove the entry before it is stored here.
			var task = Task.Run(() => Resolve(url));
			InFlight[url] = task;
			return task;
		}
	}

	private static ImageSource? Resolve(string url)
	{
		try
		{
			var bytes = ReadFromDisk(url);
			var fromDisk = bytes is not null;
			if (!fromDisk)
			{
				bytes = Download(url);
			}

			if (bytes is null || !HasSupportedImageHeader(bytes))
			{
				return Forget(url);
			}

			var image = Decode(bytes);
			if (image is null)
			{
				return Forget(url);
			}
			// Writing only after a successful decode keeps bytes that failed to decode out of the
			// cache; a copy read from disk is not rewritten.
			if (!fromDisk)
			{
				WriteToDisk(url, bytes);
			}

			return image;
		}
		catch (Exception)
		{
			return Forget(url);
		}
	}

	private static ImageSource? Forget(string url)
	{
		lock (Gate)
		{
			// Allows a later retry instead of caching failures for process lifetime.
			InFlight.Remove(url);
		}
		return null;
	}

	private static byte[]? Download(string url)
	{
		// Reading headers only lets the length checks stop before the body is buffered; the
		// blocking wait runs on a thread-pool thread started by LoadAsync.
		using var response = Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
		if (!response.IsSuccessStatusCode)
		{
			return null;
		}
		var contentLength = response.Content.Headers.ContentLength;
		if (contentLength is > MaxImageBytes)
		{
			return null;
		}

		using var stream = response.Content.ReadAsStream();
		using var buffer = new MemoryStream();
		var chunk = new byte[16 * 1024];
		int read;
		while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
		{
			// Example: with 2,097,152 bytes allowed, a 16,384-byte read on top of 2,090,000
			// buffered bytes would reach 2,106,384, so the whole download is dropped.
			if (buffer.Length + read > MaxImageBytes)
			{
				return null;
			}
			buffer.Write(chunk, 0, read);
		}

		return buffer.ToArray();
	}

	private static bool HasSupportedImageHeader(byte[] bytes)
	{
		if (bytes == null || bytes.Length < 8)
		{
			return false;
		}

		var png = bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
			&& bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;
		var jpeg = bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
		return png || jpeg;
	}

	private static ImageSource? Decode(byte[] bytes)
	{
		try
		{
			var image = new BitmapImage();
			image.BeginInit();
			// OnLoad reads the whole stream during EndInit, and Freeze lets the UI thread use an
			// image built on a worker thread.
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = new MemoryStream(bytes, writable: false);
			image.EndInit();
			image.Freeze();
			return image;
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static byte[]? ReadFromDisk(string url)
	{
		try
		{
			var path = CachePath(url);
			if (path is null || !File.Exists(path))
			{
				return null;
			}

			var info = new FileInfo(path);
			// An empty or oversized disk file is ignored, and the caller falls back to a fresh
			// download.
			if (info.Length <= 0 || info.Length > MaxImageBytes)
			{
				return null;
			}

			return File.ReadAllBytes(path);
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static void WriteToDisk(string url, byte[] bytes)
	{
		try
		{
			var path = CachePath(url);
			if (path is null)
			{
				return;
			}

			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			var temp = path + ".tmp";
			File.WriteAllBytes(temp, bytes);
			// Writing to a .tmp file and then moving it keeps a partly written file from appearing
			// at the cache path.
			File.Move(temp, path, overwrite: true);
		}
		catch (Exception)
		{
		}
	}

	private static string? CachePath(string url)
	{
		try
		{
			var hash = SHA256.HashData(Encoding.UTF8.GetBytes(url));
			var dir = Ro3.Launcher.Platform.LauncherEnvironment.BaseDirectory;
			// The file name is the lowercase hex of the SHA-256 of the URL's UTF-8 bytes, so every
			// URL maps to a fixed 64-character name.
			return Path.Combine(dir, "cache", CacheFolder, Convert.ToHexString(hash).ToLowerInvariant() + ".bin");
		}
		catch (Exception)
		{
			return null;
		}
	}
}
