/*
 * Adds the chime controller to each Lox when its Tameable wakes, once per object, so a Lox loaded
 * with the bell flag chimes again.
 */
using HarmonyLib;
using UnityEngine;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(Tameable), "Awake")]
    public static class LoxBellSaddleChimeRestorePatch
    {
        private static void Postfix(Tameable __instance)
        {
            if (__instance == null) return;
            if (!LoxBellSaddle.IsLox(__instance)) return;
            if (__instance.GetComponent<LoxBellSaddleChimeController>() != null) return;

            __instance.gameObject.AddComponent<LoxBellSaddleChimeController>();
        }
    }
}
