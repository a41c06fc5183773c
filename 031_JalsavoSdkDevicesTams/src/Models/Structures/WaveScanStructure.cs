/*
 * Thirteen floats kept in declaration order with one-byte packing, giving a fixed 52-byte block
 * with no padding between fields.
 */
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Models.Structures;

[StructLayout(LayoutKind.Sequential, Pack=1)]
public struct WaveScanStructure
{
  public float Sa_A;
  public float Sa_B;
  public float Sa_C;
  public float Sa_D;
  public float Sa_E;
  public float Sa_LW;
  public float Sa_SW;
  /// <summary>
  /// Reordering or removing any reserved field shifts every later byte offset.
  /// </summary>
  public float Reserved1;
  public float Reserved2;
  public float Reserved3;
  public float Reserved4;
  public float Reserved5;
  public float Reserved6;
};
