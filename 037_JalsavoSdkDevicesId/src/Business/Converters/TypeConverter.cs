/*
 * Redirects types during binary deserialization when the recorded assembly is one of several
 * legacy unsigned assemblies, identified by a marker substring plus neutral culture and a null
 * public key token. Plain types are rebound to the executing assembly's full name. Generic types
 * whose argument comes from the legacy assembly get their argument rewritten. Checks run in a
 * fixed order and the first match returns. Anything unmatched returns null.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Jalsavo.Sdk.Devices.Id.Business.Converters
{
    public class TypeConverter : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type typeToDeserialize = null;

            //Explicitly map older serialized shared classes to the current executed assembly's shared classes

            if (assemblyName.Contains("IDTX KeyGenerator") && assemblyName.Contains("Culture=neutral, PublicKeyToken=null"))
            {
                assemblyName = Assembly.GetExecutingAssembly().FullName;
                // Type.GetType returns null rather than throwing when the type is absent from the
                // current assembly, so an unresolvable name yields null.
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
                return typeToDeserialize;
            }
            
            // Map obsolete assemblies to current assemblies
            if (assemblyName.Contains("IDTX_Instrument") && assemblyName.Contains("Culture=neutral, PublicKeyToken=null"))
            {
                assemblyName = Assembly.GetExecutingAssembly().FullName;
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
                return typeToDeserialize;
            }
            
            if (typeName.Contains("[[Shared_Classes.Config_Point, IDTX KeyGenerator") && typeName.Contains("Culture=neutral, PublicKeyToken=null]]"))
            {
                // Keeps the generic name before the first '[' and swaps the argument's assembly,
                // e.g. "List`1[[Shared_Classes.Config_Point, Old, ...]]" becomes
                // "List`1[[Shared_Classes.Config_Point, <current assembly>]]"; the outer assembly
                // name is left unchanged.
                typeName = typeName.Split('[')[0] + "[[Shared_Classes.Config_Point, " + Assembly.GetExecutingAssembly().FullName + "]]";
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
                return typeToDeserialize;
            }

            if (typeName.Contains("[[Shared_Classes.Config_Tolerance, IDTX KeyGenerator") && typeName.Contains("Culture=neutral, PublicKeyToken=null]]"))
            {
                typeName = typeName.Split('[')[0] + "[[Shared_Classes.Config_Tolerance, " + Assembly.GetExecutingAssembly().FullName + "]]";
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
                return typeToDeserialize;
            }

            if (assemblyName.Contains("IDTX Production") && assemblyName.Contains("Culture=neutral, PublicKeyToken=null"))
            {
                assemblyName = Assembly.GetExecutingAssembly().FullName;
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
                return typeToDeserialize;
            }

            // No rule matched, so null is returned.
            return typeToDeserialize;
        }
    }
}
