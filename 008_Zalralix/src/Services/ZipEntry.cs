/*
 * Carries a file name together with its raw bytes as one record.
 */
using System.IO.Compression;

namespace Zalralix.Services;

public record ZipEntry(string Filename, byte[] Chunks);
