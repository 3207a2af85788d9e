/*
 * Serializable offer of an item prefab, with amount defaulting to 1 and price to 10.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace QuestForge;

[Serializable] public sealed class MerchantOffer { public string prefab=""; public int amount=1; public int price=10; }
