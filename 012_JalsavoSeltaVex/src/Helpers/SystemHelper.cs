/*
 * Gathers Windows machine details from WMI queries and the registry: organization, OS and CPU
 * names, memory totals and module layout, antivirus product, GPU adapters, and a hashed hardware
 * identifier. Each public method catches its own failures and returns a fallback ("unknown", null,
 * -1, an empty layout or an error message) instead of throwing, so they can be called
 * independently in any order. Memory figures are converted to GiB, and the layout types pair
 * per-module data with a slot count to derive free slots and whether all memory is soldered.
 */
using System.Management;
using System.Reflection.PortableExecutable;
using Microsoft.Win32;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Helpers;

public static class SystemHelper
{
   /// <summary>
   /// FormFactor value that GetMemoryLayoutWindows counts as soldered, whatever the memory type.
   /// </summary>
   private const ushort RowOfChipsFormFactor = 13;
   /// <summary>
   /// Registry class key whose all-digit subkeys GetGpuInfo scans for adapter descriptions and
   /// memory sizes.
   /// </summary>
   private const string DisplayAdapterClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

   public static string GetCompanyName()
   {
      // ✅ Try WMI (Preferred on Windows)
      try
      {
         using var searcher = new ManagementObjectSearcher("SELECT Organization FROM Win32_OperatingSystem");
         using var results = searcher.Get();
         // The "unknown" fallback makes this string non-empty whenever WMI returns no value, so
         // the registry is only consulted when WMI yields an empty string or throws.
         string organization = results.Cast<ManagementObject>().FirstOrDefault()?["Organization"]?.ToString() ?? "unknown";
         if (!string.IsNullOrEmpty(organization))
         {
            return organization;
         }
      }
      catch (Exception ex)
      {
      }

      // ❌ WMI failed : Try Registry as fallback
      try
      {
         using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
         if (key != null)
         {
            return key.GetValue("RegisteredOrganization")?.ToString() ?? "unknown";
         }
         return "unknown";
      }
      catch (Exception ex)
      {
         return "unknown";
      }
   }

   public static string GetOsInfoWindows()
   {
      try
      {
         using var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
         using var results = searcher.Get();
         // A query with no result gives "Unknown OS", while a thrown exception gives "unknown".
         return results.Cast<ManagementObject>().FirstOrDefault()?["Caption"]?.ToString() ?? "Unknown OS";
      }
      catch (Exception ex)
      {
         return "unknown";
      }
   }

   public static string GetProcessorInfoWindows()
   {
      try
      {
         using var searcher1 = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
         using var results1 = searcher1.Get();
         return results1.Cast<ManagementObject>().FirstOrDefault()?["Name"]?.ToString() ?? "Unknown CPU";
      }
      catch (Exception ex)
      {
         return "unknown";
      }
   }

   public static double? GetTotalMemoryGib()
   {
      try
      {
         using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");
         using var results = searcher.Get();
         var memoryObj = results.Cast<ManagementObject>().FirstOrDefault()?["TotalVisibleMemorySize"];
         if (memoryObj == null)
            return null;

         // TotalVisibleMemorySize is in kilobytes, so dividing by 1024² gives GiB; for example
         // 16,777,216 becomes 16.0, and zero yields null.
         double totalGiB = Convert.ToDouble(memoryObj) / (1024.0 * 1024.0);
         return totalGiB > 0.0 ? totalGiB : null;
      }
      catch (Exception ex)
      {
         return null;
      }
   }

   /// <summary>
   /// -1 signals unavailable memory information to callers that need a plain double.
   /// </summary>
   public static double GetRamInfoWindows() => GetTotalMemoryGib() ?? (-1);

   /// <summary>
   /// One installed memory module; SpeedMts is null when WMI reports no speed or zero.
   /// </summary>
   public readonly record struct MemoryModule(
      string Locator,
      double CapacityGib,
      uint? SpeedMts,
      bool Soldered
   );

   public readonly record struct MemoryLayout(
      IReadOnlyList<MemoryModule> Modules,
      int? Slots
   )
   {
      /// <summary>
      /// Null when the slot count is unknown or smaller than the module count; for example 4 slots
      /// with 2 modules gives 2.
      /// </summary>
      public int? FreeSlots =>
         Slots is int totalSlots && totalSlots >= Modules.Count
            ? totalSlots - Modules.Count
            : (int?)null;

      /// <summary>
      /// An empty module list is never reported as soldered.
      /// </summary>
      public bool IsSoldered =>
         Modules.Count > 0 && Modules.All(module => module.Soldered);
   }

   /// <summary>
   /// SMBIOSMemoryType codes that GetMemoryLayoutWindows counts as soldered.
   /// </summary>
   private static readonly ushort[] SolderedMemoryTypes =
   {
      29, 30, 31, 35, 36
   };

   public static MemoryLayout GetMemoryLayoutWindows()
   {
      try
      {
         var modules = new List<MemoryModule>();

         using (var searcher = new ManagementObjectSearcher("SELECT DeviceLocator, BankLabel, Capacity, Speed, SMBIOSMemoryType, FormFactor FROM Win32_PhysicalMemory"))
         {
            foreach (var entry in searcher.Get().Cast<ManagementBaseObject>())
            {
               // Capacity is in bytes, so 8,589,934,592 becomes 8.0 GiB; entries with zero or
               // missing capacity are skipped and count toward neither modules nor IsSoldered.
               var capacityGiB = Convert.ToDouble(entry["Capacity"] ?? 0UL) / (1024.0 * 1024.0 * 1024.0);
               if (capacityGiB <= 0)
                  continue;

               // DeviceLocator is preferred and BankLabel is used when it is blank; if both are
               // missing the locator ends up as an empty string.
               string locator = entry["DeviceLocator"] as string;
               if (string.IsNullOrWhiteSpace(locator))
                  locator = entry["BankLabel"] as string;

               uint speedMts = entry["Speed"] is null ? 0u : Convert.ToUInt32(entry["Speed"]);
               ushort smbiosMemoryType = entry["SMBIOSMemoryType"] is null ? (ushort)0 : Convert.ToUInt16(entry["SMBIOSMemoryType"]);
               ushort formFactor = entry["FormFactor"] is null ? (ushort)0 : Convert.ToUInt16(entry["FormFactor"]);

               // A module counts as soldered if either its memory type is listed or its form
               // factor matches.
               var soldered = SolderedMemoryTypes.Contains(smbiosMemoryType) || formFactor == RowOfChipsFormFactor;

               modules.Add(new MemoryModule(locator?.Trim() ?? string.Empty, capacityGiB, speedMts > 0 ? speedMts : null, soldered));
            }
         }

         int? slots = null;

         // Device counts are summed over every array matching the Use filter; slots stays null if
         // no array reports a count, rather than becoming zero.
         using (var searcher = new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray WHERE Use = 3"))
         {
            foreach (var entry in searcher.Get().Cast<ManagementBaseObject>())
            {
               if (entry["MemoryDevices"] is not null)
                  slots = (slots ?? 0) + Convert.ToInt32(entry["MemoryDevices"]);
            }
         }

         // A slot total below the number of installed modules is inconsistent and is dropped; for
         // example 2 slots with 4 modules gives null.
         if (slots is int totalSlots && totalSlots < modules.Count)
            slots = null;

         return new MemoryLayout(modules, slots);
      }
      catch (Exception ex)
      {
         // Any failure discards partial results, returning no modules and unknown slots.
         return new MemoryLayout(Array.Empty<MemoryModule>(), null);
      }
   }

   public static double? GetFreeMemoryGib()
   {
      try
      {
         using var searcher = new ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem");
         using var results = searcher.Get();
         var freeMemoryObj = results.Cast<ManagementObject>().FirstOrDefault()?["FreePhysicalMemory"];
         if (freeMemoryObj == null)
            return null;

         // FreePhysicalMemory uses the same kilobyte-to-GiB conversion as the total, and zero
         // yields null.
         double freeGiB = Convert.ToDouble(freeMemoryObj) / (1024.0 * 1024.0);
         return freeGiB > 0 ? freeGiB : null;
      }
      catch (Exception ex)
      {

         return null;
      }
   }

   /// <summary>
   /// -1 signals that free memory could not be read.
   /// </summary>
   public static double GetFreeMemoryWindows() => GetFreeMemoryGib() ?? (-1);

   public static string GetAntivirusName()
   {
      try
      {
         // Only the first product reported in the SecurityCenter2 namespace is returned; an empty
         // result gives "No antivirus detected".
         using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct");
         using var results = searcher.Get();
         return results.Cast<ManagementObject>().FirstOrDefault()?["displayName"]?.ToString() ?? "No antivirus detected";
      }
      catch (Exception ex)
      {
         return "unknown";
      }
   }

   /// <summary>
   /// Joins the CPU id, first baseboard serial and first disk serial with dashes and hashes the
   /// result; because each part falls back to "unknown", a partly unreadable machine still gets an
   /// id, and machines missing the same parts can share one.
   /// </summary>
   public static string? GetUniqueHardwareId()
   {
      try
      {
         string cpuId = GetCpuId();           // CPU Unique ID
         string motherboardSn = GetMotherboardSerialNumber(); // Motherboard Serial Number
         string diskSn = GetDiskSerialNumber(); // Hard Drive Serial Number

         // Combine all values and hash them
         string rawId = $"{cpuId}-{motherboardSn}-{diskSn}";
         return CryptoHelper.ToSha256(rawId);
      }
      catch (Exception ex)
      {
         return null;
      }
   }

   private static string GetCpuId()
   {
      try
      {
         using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
         using var results = searcher.Get();
         return results.Cast<ManagementObject>().FirstOrDefault()?["ProcessorId"]?.ToString() ?? "unknown";
      }
      catch
      {
         return "unknown";
      }
   }

   private static string GetMotherboardSerialNumber()
   {
      try
      {
         using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
         using var results = searcher.Get();
         return results.Cast<ManagementObject>().FirstOrDefault()?["SerialNumber"]?.ToString() ?? "unknown";
      }
      catch
      {
         return "unknown";
      }
   }

   private static string GetDiskSerialNumber()
   {
      try
      {
         using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
         using var results = searcher.Get();
         // Only the first disk in WMI's enumeration order contributes to the identifier.
         return results.Cast<ManagementObject>().FirstOrDefault()?["SerialNumber"]?.ToString() ?? "unknown";
      }
      catch
      {
         return "unknown";
      }
   }

   public static string? GetGpuInfo()
   {
      try
      {
         using RegistryKey? displayAdapterClassKey = Registry.LocalMachine.OpenSubKey(DisplayAdapterClassKey);
         if (displayAdapterClassKey is null)
         {
            return "No GPU found.";
         }

         var gpuList = new List<string>();

         // Subkey names containing any non-digit character are skipped.
         foreach (string subKeyName in displayAdapterClassKey.GetSubKeyNames().Where(name => name.All(char.IsAsciiDigit)))
         {
            using RegistryKey? subKey = displayAdapterClassKey.OpenSubKey(subKeyName);

            string? deviceDescription = subKey?.GetValue("DriverDesc") as string;

            // Entries without a driver description are not listed.
            if ((string.IsNullOrWhiteSpace(deviceDescription)))
            {
               continue;
            }

            ulong gpuMemoryBytes;
            // The 64-bit size is tried first; a registry QWORD comes back as long and is
            // reinterpreted as unsigned.
            switch (subKey!.GetValue("HardwareInformation.qwMemorySize"))
            {
               case long unsignedQword:
                  gpuMemoryBytes = (ulong)unsignedQword;
                  break;
               default:
                  // Falls back to the 32-bit size stored either as a DWORD or as a 4-byte binary
                  // value; any other form counts as 0 bytes.
                  gpuMemoryBytes = subKey.GetValue("HardwareInformation.MemorySize") switch
                  {
                     int unsignedDword => (uint)unsignedDword,
                     byte[] { Length: 4 } bytes => BitConverter.ToUInt32(bytes),
                     _ => 0
                  };
                  break;
            }

            // The 0.# format drops a trailing zero, so 8,589,934,592 bytes prints as "8 GiB" and
            // 1,610,612,736 as "1.5 GiB".
            gpuList.Add($"{deviceDescription.Trim()}, RAM: {gpuMemoryBytes / (1024.0 * 1024 * 1024):0.#} GiB");
         }

         return gpuList.Count > 0 ? string.Join("; ", gpuList) : "No GPU found.";
      }
      catch (Exception ex)
      {
         // Unlike the other methods, a failure returns the exception message as the result text.
         return $"An error occurred: {ex.Message}";
      }
   }
}
