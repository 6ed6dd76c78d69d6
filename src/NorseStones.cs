/*
 * Declares the rune names and the four kinds of stone; a stone kind's lowercased name forms its
 * tooltip text key.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace StandingStonesOfValheim
{
    enum Rune { Tiwaz, Mannaz, Othala, Ingwaz, Eihwaz, Hagalaz, Berkano, Isa, Algiz, Thurisaz, Sowilo, Ansuz, Fehu, Kenaz, Uruz, Laguz }
    enum StoneKind { Path, Always, Cost, Daily }
}
