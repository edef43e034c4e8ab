// Stand-in for REPOConfig, the in-game config menu: it opens one plug-in's page and fills it with
// CreateModEntries, whose own plain default is a toggle per bool, a slider per number and a label
// for anything else.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace REPOConfig
{
    public static class ConfigMenu
    {
        public static REPOPopupPage OpenModPage(string pluginGuid)
        {
            var page = new GameObject("Mod Page").AddComponent<REPOPopupPage>();
            CreateModEntries(page, Chainloader.PluginInfos[pluginGuid].Instance.Config.Select(pair => pair.Value).ToArray());
            return page;
        }

        private static void CreateModEntries(REPOPopupPage modPage, ConfigEntryBase[] configEntryBases)
        {
            foreach (ConfigEntryBase entry in configEntryBases)
            {
                string key = entry.Definition.Key;
                modPage.AddElementToScrollView(parent => entry.BoxedValue switch
                {
                    bool state => MenuAPI.CreateREPOToggle(key, value => entry.BoxedValue = value, parent, defaultValue: state).rectTransform,
                    int or float or double => MenuAPI.CreateREPOSlider(key, "",
                        value => entry.BoxedValue = Convert.ChangeType(value, entry.BoxedValue.GetType()), parent, default, 0f, 100f, 2,
                        Convert.ToSingle(entry.BoxedValue), "", "").rectTransform,
                    _ => MenuAPI.CreateREPOLabel($"{key}: {entry.BoxedValue}", parent).rectTransform
                });
            }
        }
    }
}
