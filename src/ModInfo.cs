/*
 * Identity constants read by the BepInPlugin attribute, the startup log line and Harmony.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace MapsNotSoRandom
{
    internal static class ModInfo
    {
        /// <summary>
        /// Also the Harmony instance ID that the SetRunLevel patch is registered under.
        /// </summary>
        public const string Guid    = "Local.MapsNotSoRandom";
        public const string Name    = "MapsNotSoRandom";
        public const string Version = "1.0.0";
    }
}
