using System.Reflection;
using Microsoft.AspNetCore.Components;
using Xunit;
using Xunit.Abstractions;
namespace ZalralixPages.Tests;
public class TmpParamScan(ITestOutputHelper output)
{
    [Fact]
    public void Scan()
    {
        var assemblies = new[] { typeof(Zalralix.App).Assembly, typeof(CorUI.CorWindow).Assembly, typeof(InfiniLore.Lucide.LucideIcon).Assembly, typeof(Vizor.ECharts.EChart).Assembly, typeof(Microsoft.AspNetCore.Components.Forms.InputText).Assembly };
        var types = assemblies.SelectMany(a => a.GetTypes()).ToList();
        foreach (var line in File.ReadAllLines("/tmp/zui/pairs.txt"))
        {
            var parts = line.Split('|');
            var name = parts[0].Replace("global::", "");
            var generic = name.IndexOf('<');
            var simple = generic >= 0 ? name[..generic] : name;
            var type = types.FirstOrDefault(t => (t.FullName ?? "").Split('`')[0] == simple) ?? types.FirstOrDefault(t => t.Name.Split('`')[0] == simple.Split('.').Last());
            if (type == null) { output.WriteLine("?? type " + name); continue; }
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            bool capture = props.Any(p => p.GetCustomAttribute<ParameterAttribute>()?.CaptureUnmatchedValues == true);
            var prop = props.FirstOrDefault(p => string.Equals(p.Name, parts[1], StringComparison.OrdinalIgnoreCase));
            bool ok = prop != null && (prop.GetCustomAttribute<ParameterAttribute>() != null || prop.GetCustomAttribute<CascadingParameterAttribute>() != null);
            if (!ok && !capture) output.WriteLine("MISSING " + type.FullName + "." + parts[1]);
        }
    }
}
