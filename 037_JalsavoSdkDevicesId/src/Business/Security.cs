/*
 * Checks a keycode against a serial number: the key's characters are reversed and parsed as an
 * integer. The check passes when adding either the serial number or the fixed master code to it
 * gives the fixed generic code. Non-numeric or overflowing text makes int.Parse throw.
 */
using System;
using System.Linq;

namespace Jalsavo.Sdk.Devices.Id.Business
{
    public static class Security
    {
        static readonly int _genericSecurityCode = 5732519;
        static readonly string _masterInstrumentCode = "1780442";
        public static bool Decrypt_Generic_Keycode(string key, string serialNumber)
        {
            var Num1 = int.Parse(Reverse(key));
            var Num2 = int.Parse(serialNumber);
            return (Num1 + Num2) == _genericSecurityCode || (Num1 + int.Parse(_masterInstrumentCode)) == _genericSecurityCode;
        }
        private static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }
}
