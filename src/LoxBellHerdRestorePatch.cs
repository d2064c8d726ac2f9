/*
 * Adds a herd controller to each Lox when its Tameable wakes, once per object, so a stored bell
 * flag leads again after loading.
 */
using HarmonyLib;
using UnityEngine;

namespace LoxSaddleBags
{
    [HarmonyPatch(typeof(Tameable), "Awake")]
    public static class LoxBellHerdRestorePatch
    {
        private static void Postfix(Tameable __instance)
        {
            if (__instance == null) return;
            if (!LoxBellSaddle.IsLox(__instance)) return;
            if (__instance.GetComponent<LoxBellHerdController>() != null) return;

            __instance.gameObject.AddComponent<LoxBellHerdController>();
        }
    }
}
