using System.Runtime.InteropServices;

namespace Zalralix.Host;

/// <summary>
/// Enumerates the shares of a network computer with the Win32
/// <c>NetShareEnum</c> API. Level 1 returns the name, type and remark of
/// each share, which is all that is needed to pick the ordinary disk shares.
/// </summary>
public sealed class WindowsNetworkShareProvider : Zalralix.Services.Open.INetworkShareProvider
{
    /// <summary>
    /// -1 asks the API to allocate one buffer large enough for every entry, so a single call
    /// usually returns all shares.
    /// </summary>
    private const int MaxPreferredLength = -1;
    private const int Success = 0;
    private const int MoreData = 234;
    private const uint DiskTree = 0;
    private const uint Special = 0x8000_0000;

    public IReadOnlyList<string> Shares(string server)
    {
        var shares = new List<string>();
        var resume = 0;
        int status;
        do
        {
            // The resume handle carries the position between calls; it must start at zero and is
            // updated by each call.
            status = NetShareEnum(server, 1, out var buffer, MaxPreferredLength, out var read, out _, ref resume);
            // MoreData means a partial batch that still has to be read and freed; any other
            // non-zero status ends the loop with an exception.
            if (status != Success && status != MoreData)
                throw new IOException($"The shares of {server} could not be listed (error {status}).");
            try
            {
                var size = Marshal.SizeOf<ShareInfo1>();
                for (var i = 0; i < read; i++)
                {
                    // Entries lie back to back in the buffer, so entry i starts at i times the
                    // marshalled struct size.
                    var info = Marshal.PtrToStructure<ShareInfo1>(buffer + i * size);
                    // Only ordinary disk shares count: hidden shares (ending in '$') and special shares are skipped.
                    if ((info.Type & 0xFF) == DiskTree && (info.Type & Special) == 0
                        && !string.IsNullOrEmpty(info.Name) && !info.Name.EndsWith('$'))
                        shares.Add(info.Name);
                }
            }
            finally
            {
                // The buffer belongs to the API and is released here even when marshalling throws;
                // without the null check a failed call would free nothing valid.
                if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
            }
        } while (status == MoreData);
        return shares;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShareInfo1
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;

        public uint Type;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Remark;
    }

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareEnum(string? serverName, int level, out IntPtr buffer, int preferredMaximumLength,
        out int entriesRead, out int totalEntries, ref int resumeHandle);

    [DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
