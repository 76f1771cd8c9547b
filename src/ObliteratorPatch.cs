using System;
using System.Reflection;
using HarmonyLib;

namespace UltimateQOL;

// Runs Obliterator's hooks around the step of Incinerator.Incinerate's
// coroutine that is in state 1. Before collects what to keep, and After hands
// it back once that step is over, also when the step threw. When Before kept
// nothing and gives nothing, After is not run.
[HarmonyPatch]
internal static class ObliteratorPatch
{
    static FieldInfo _state, _this;

    static MethodBase TargetMethod()
    {
        MethodInfo m = AccessTools.Method(typeof(Incinerator), "Incinerate", new[] { typeof(long) });
        // The coroutine's body runs in its enumerator's MoveNext, so that method is patched. A
        // missing Incinerate gives null, and Prepare then skips the whole patch.
        return m != null ? AccessTools.EnumeratorMoveNext(m) : null;
    }

    static bool Prepare() { return TargetMethod() != null; }

    static void Prefix(object __instance, out Obliterator.Work __state)
    {
        __state = null;
        try
        {
            if (!Obliterator.On || __instance == null) return;
            Type t = __instance.GetType();
            // Both fields are looked up once, from the first enumerator seen, and reused for every
            // later call.
            if (_state == null) _state = AccessTools.Field(t, "<>1__state");
            if (_this == null) _this = AccessTools.Field(t, "<>4__this");
            if (_state == null || _this == null) return;
            // The state is read before MoveNext runs, so this matches the call that will run the
            // step in state 1.
            if ((int)_state.GetValue(__instance) != 1) return;
            __state = new Obliterator.Work();
            Obliterator.Before(_this.GetValue(__instance) as Incinerator, __state);
        }
        catch (Exception e) { Plugin.Warn("Obliterator: " + e.Message); }
        // An empty Work is dropped here, so Finalizer calls nothing.
        if (__state != null && __state.Kept.Count == 0 && __state.Gives.Count == 0) __state = null;
    }

    static Exception Finalizer(Exception __exception, Obliterator.Work __state)
    {
        if (__state != null)
            try { Obliterator.After(__state); }
            catch (Exception e) { Plugin.Warn("Obliterator (give back): " + e.Message); }
        // Handing back the same exception leaves it thrown as before; a null result means nothing
        // was thrown.
        return __exception;
    }
}
