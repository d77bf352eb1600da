/*
 * Exposes the build's version as a single compile-time string constant.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PeakMode.Core;
using Photon.Pun;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace PeakMode.Runtime
{
    internal static class BuildVersion
    {
        public const string Value = "0.13.4";
    }
}
