// Stands in for Control.DeviceDpi (.NET Framework 4.7+), which Mono's WinForms lacks: copies the built
// program with every read of DeviceDpi replaced by 96, the dpi of the stand-in's X screen.
// Usage: mono devicedpi.exe <in.exe> <out.exe>
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class DeviceDpi
{
    static void Main(string[] args)
    {
        var module = ModuleDefinition.ReadModule(args[0]);
        foreach (var method in module.Types.SelectMany(t => t.NestedTypes.Concat(new[] { t })).SelectMany(t => t.Methods).Where(m => m.HasBody))
        {
            var il = method.Body.GetILProcessor();
            foreach (var call in method.Body.Instructions.Where(i => (i.Operand as MethodReference)?.Name == "get_DeviceDpi").ToList())
            {
                call.OpCode = OpCodes.Pop;
                call.Operand = null;
                il.InsertAfter(call, il.Create(OpCodes.Ldc_I4, 96));
            }
        }
        module.Write(args[1]);
    }
}
