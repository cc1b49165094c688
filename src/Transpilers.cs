/*
 * A shared transpiler helper that turns every instruction matching a predicate into a call to a
 * replacement method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EvleNo;

internal static class Transpilers
{
    internal static List<CodeInstruction> CallInstead(IEnumerable<CodeInstruction> instructions, Func<CodeInstruction, bool> match, MethodInfo replacement, int expected, string changed)
    {
        List<CodeInstruction> code = instructions.ToList();
        List<CodeInstruction> matched = code.Where(match).ToList();
        // Nothing is edited unless the count matches exactly. Matched instructions change in place
        // and keep their labels and blocks, so the replacement must take whatever the original
        // consumed from the stack.
        if (matched.Count != expected)
        {
            throw new InvalidOperationException(changed);
        }

        foreach (CodeInstruction instruction in matched)
        {
            instruction.opcode = OpCodes.Call;
            instruction.operand = replacement;
        }

        return code;
    }
}
