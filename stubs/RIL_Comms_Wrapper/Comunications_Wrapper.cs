// Stand-in for the native RIL comms wrapper (KISS framing of instrument/kernel TCP packets): decodes no frame and builds no command, so no packet is ever parsed.
namespace RIL_Comms_Wrapper;

public static unsafe class Comunications_Wrapper
{
    public static int Get_Kiss_Buffer_Size() => 4096;

    /// <summary>
    /// Returns the length of a completed frame; 0 while no frame is complete.
    /// </summary>
    public static int Decode_Message(byte* buffer, int length) => 0;

    public static void Parse_TCP_IP_Commands(byte* data, int sourceAddress, void* packet, int length)
    {
    }

    public static void Generate_Command(int sourceAddress, int targetAddress, int command, int subtype, byte* buffer, int length)
    {
    }
}
