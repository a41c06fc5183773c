/*
 * Turns a Frame into PNG bytes in two ways. Raw16 keeps each 16-bit pixel as greyscale, while
 * Preview stretches pixels between percentile points into 8-bit RGB and can outline a ROI in red.
 * Both build unfiltered scanlines and pass them to Encode. Encode writes the signature, IHDR, one
 * zlib-compressed IDAT and IEND, each through Chunk with a CRC-32 from the static table.
 */
using System.IO.Compression;
using System.Linq;
using System.Text;
using BlueHaze.Core;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// Frame rendering for the live image and snapshots: writes the PNG chunks
/// itself, with zlib-compressed image data and CRC-32 chunk checksums.
/// </summary>
public static class PngEncoder
{
	public static byte[] Raw16(Frame frame)
	{
		// Each row takes one filter byte plus two bytes per pixel, so a width of 4 gives 9 bytes a
		// row.
		var scanlines = new byte[frame.Height * (1 + 2 * frame.Width)];
		var offset = 0;
		for (var y = 0; y < frame.Height; y++)
		{
			scanlines[offset++] = 0; // filter: none
			var row = y * frame.Width;
			for (var x = 0; x < frame.Width; x++)
			{
				var value = frame.Pixels[row + x];
				// PNG stores 16-bit samples with the most significant byte first.
				scanlines[offset++] = (byte) (value >> 8);
				scanlines[offset++] = (byte) value;
			}
		}
		return Encode(frame.Width, frame.Height, 16, 0, scanlines);
	}

	public static byte[] Preview(Frame frame, Roi? roi = null)
	{
		// Black point = 0.5th percentile, white = 99.5th.
		var sorted = (ushort[]) frame.Pixels.Clone();
		// Sorting a copy leaves the frame's pixels untouched, and each percentile is then read by
		// index.
		Array.Sort(sorted);
		// With 1000 pixels, black is read at index 4 and white at index 994.
		double black = sorted[(int) (0.005 * (sorted.Length - 1))];
		double white = sorted[(int) (0.995 * (sorted.Length - 1))];
		// On a flat image the span would be zero; raising white by one avoids dividing by zero.
		if (white <= black)
		{
			white = black + 1;
		}

		var scanlines = new byte[frame.Height * (1 + 3 * frame.Width)];
		var offset = 0;
		for (var y = 0; y < frame.Height; y++)
		{
			scanlines[offset++] = 0;
			for (var x = 0; x < frame.Width; x++)
			{
				// Values at or below black map to 0, values at or above white map to 255, and
				// values in between scale linearly.
				var grey = (byte) Math.Clamp((frame.Pixels[y * frame.Width + x] - black) * 255.0 / (white - black), 0, 255);
				scanlines[offset++] = grey;
				scanlines[offset++] = grey;
				scanlines[offset++] = grey;
			}
		}

		if (roi is { } box)
		{
			void Put(int px, int py)
			{
				if (px < 0 || py < 0 || px >= frame.Width || py >= frame.Height)
				{
					return;
				}
				// The offset skips the row's filter byte, then steps three bytes per pixel.
				var at = py * (1 + 3 * frame.Width) + 1 + 3 * px;
				scanlines[at] = 255;
				scanlines[at + 1] = 40;
				scanlines[at + 2] = 40;
			}
			// Draws a square outline three pixels thick, inward from the box edges; Put drops any
			// point outside the frame.
			for (var t = 0; t < 3; t++)
			{
				for (var i = 0; i < box.Size; i++)
				{
					Put(box.X + i, box.Y + t);
					Put(box.X + i, box.Y + box.Size - 1 - t);
					Put(box.X + t, box.Y + i);
					Put(box.X + box.Size - 1 - t, box.Y + i);
				}
			}
		}

		// A bit depth of 8 with colour type 2 means 8-bit truecolour RGB.
		return Encode(frame.Width, frame.Height, 8, 2, scanlines);
	}

	private static byte[] Encode(int width, int height, int bitDepth, int colourType, byte[] scanlines)
	{
		using var png = new MemoryStream();
		png.Write([137, 80, 78, 71, 13, 10, 26, 10]);

		var header = new byte[13];
		Put32(header, 0, (uint) width);
		Put32(header, 4, (uint) height);
		// Header bytes 10 to 12 stay zero, meaning deflate, standard filtering and no interlace.
		header[8] = (byte) bitDepth;
		header[9] = (byte) colourType;
		Chunk(png, "IHDR", header);

		using (var compressed = new MemoryStream())
		{
			// The zlib stream is disposed before compressed is read so its trailer is written;
			// leaveOpen keeps compressed usable.
			using (var deflate = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
			{
				deflate.Write(scanlines);
			}
			Chunk(png, "IDAT", compressed.ToArray());
		}
		Chunk(png, "IEND", []);
		return png.ToArray();
	}

	private static void Chunk(Stream stream, string type, byte[] data)
	{
		var length = new byte[4];
		Put32(length, 0, (uint) data.Length);
		stream.Write(length);
		var nameBytes = Encoding.ASCII.GetBytes(type);
		stream.Write(nameBytes);
		stream.Write(data);
		// The checksum covers the type and the data but not the length; it starts from all ones
		// and is inverted at the end.
		var crc = Crc(data, Crc(nameBytes, 0xFFFFFFFF)) ^ 0xFFFFFFFF;
		var crcBytes = new byte[4];
		Put32(crcBytes, 0, crc);
		stream.Write(crcBytes);
	}

	private static void Put32(byte[] buffer, int offset, uint value)
	{
		buffer[offset] = (byte) (value >> 24);
		buffer[offset + 1] = (byte) (value >> 16);
		buffer[offset + 2] = (byte) (value >> 8);
		buffer[offset + 3] = (byte) value;
	}

	private static uint Crc(ReadOnlySpan<byte> data, uint crc)
	{
		foreach (var b in data)
		{
			crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
		}
		return crc;
	}

	private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
	{
		var c = (uint) n;
		for (var k = 0; k < 8; k++)
		{
			// 0xEDB88320 is the reflected CRC-32 polynomial.
			c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
		}
		return c;
	}).ToArray();
}
