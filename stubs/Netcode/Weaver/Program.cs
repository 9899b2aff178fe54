// Build step of the stand-in for Unity's Netcode for GameObjects: rewrites every [ServerRpc] and
// [ClientRpc] method of a compiled assembly so that it first asks the stand-in whether to run here
// or to send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Unity.Netcode.Weaver
{
    /// <summary>
    /// Usage: Weaver path/to/assembly.dll. Rewrites the assembly (and its .pdb, when there is one)
    /// in place, putting at the top of every RPC method the IL for
    /// <c>if (!this.RunRpcHere("Name", new object[] { arg0, arg1, ... })) return;</c>
    /// (value types boxed, a ServerRpcParams argument passed like the others). Nothing is resolved:
    /// the call goes through the module's own reference to NetworkBehaviour. A marker type makes a
    /// second run leave the assembly alone.
    /// </summary>
    internal static class Program
    {
        private const string MarkerName = "<NetcodeRpcWoven>";
        private const string BehaviourName = "Unity.Netcode.NetworkBehaviour";
        private const string BeginMethodName = "RunRpcHere";
        private static readonly string[] RpcAttributeNames = { "Unity.Netcode.ServerRpcAttribute", "Unity.Netcode.ClientRpcAttribute" };

        private static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Weaver <assembly.dll>");
                return 2;
            }
            try
            {
                return Weave(Path.GetFullPath(args[0]));
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"{args[0]}: error WEAVE001: {exception.Message}");
                return 1;
            }
        }

        private static int Weave(string path)
        {
            string pdbPath = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdbPath);
            // Read from memory so the files can be overwritten afterwards.
            ReaderParameters parameters = new ReaderParameters
            {
                ReadSymbols = symbols,
                SymbolStream = symbols ? new MemoryStream(File.ReadAllBytes(pdbPath)) : null
            };
            using ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), parameters);
            if (module.GetType(MarkerName) != null)
            {
                Console.WriteLine($"Weaver: {Path.GetFileName(path)} already woven.");
                return 0;
            }

            List<MethodDefinition> rpcs = module.GetTypes().SelectMany(t => t.Methods).Where(IsRpc).ToList();
            if (rpcs.Count == 0)
            {
                Console.WriteLine($"Weaver: no RPC methods in {Path.GetFileName(path)}.");
                return 0;
            }

            MethodReference begin = BeginMethod(module);
            foreach (MethodDefinition method in rpcs)
            {
                Inject(method, begin);
            }
            module.Types.Add(new TypeDefinition(string.Empty, MarkerName,
                TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            module.Write(path, new WriterParameters { WriteSymbols = symbols });
            Console.WriteLine($"Weaver: {rpcs.Count} RPC methods woven in {Path.GetFileName(path)}.");
            return 0;
        }

        private static bool IsRpc(MethodDefinition method)
        {
            if (!method.CustomAttributes.Any(a => RpcAttributeNames.Contains(a.AttributeType.FullName)))
            {
                return false;
            }
            if (method.IsStatic || !method.HasBody || method.ReturnType.FullName != "System.Void"
                || method.Parameters.Any(p => p.ParameterType.IsByReference))
            {
                throw new InvalidOperationException($"RPC {method.FullName} must be a void instance method with a body and no ref parameters.");
            }
            return true;
        }

        /// <summary>bool NetworkBehaviour.RunRpcHere(string, object[]), referenced without resolving.</summary>
        private static MethodReference BeginMethod(ModuleDefinition module)
        {
            TypeReference behaviour = module.GetTypeReferences().FirstOrDefault(t => t.FullName == BehaviourName)
                ?? throw new InvalidOperationException(BehaviourName + " is not referenced by this assembly.");
            MethodReference begin = new MethodReference(BeginMethodName, module.TypeSystem.Boolean, behaviour) { HasThis = true };
            begin.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            begin.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
            return begin;
        }

        private static void Inject(MethodDefinition method, MethodReference begin)
        {
            MethodBody body = method.Body;
            // Long branch forms first, so inserting code cannot push a short branch out of range.
            body.SimplifyMacros();
            ILProcessor il = body.GetILProcessor();
            Instruction first = body.Instructions[0];
            List<Instruction> code = new List<Instruction>
            {
                il.Create(OpCodes.Ldarg_0),
                il.Create(OpCodes.Ldstr, method.Name),
                il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
                il.Create(OpCodes.Newarr, method.Module.TypeSystem.Object)
            };
            foreach (ParameterDefinition parameter in method.Parameters)
            {
                code.Add(il.Create(OpCodes.Dup));
                code.Add(il.Create(OpCodes.Ldc_I4, parameter.Index));
                code.Add(il.Create(OpCodes.Ldarg, parameter));
                // Boxing a generic argument that turns out to be a reference type does nothing.
                if (parameter.ParameterType.IsValueType || parameter.ParameterType.IsGenericParameter)
                {
                    code.Add(il.Create(OpCodes.Box, parameter.ParameterType));
                }
                code.Add(il.Create(OpCodes.Stelem_Ref));
            }
            code.Add(il.Create(OpCodes.Call, begin));
            code.Add(il.Create(OpCodes.Brtrue, first));
            code.Add(il.Create(OpCodes.Ret));
            foreach (Instruction instruction in code)
            {
                il.InsertBefore(first, instruction);
            }
            body.OptimizeMacros();
        }
    }
}
