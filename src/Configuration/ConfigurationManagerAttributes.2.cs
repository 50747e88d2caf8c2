/*
 * Holds optional display hints for one configuration entry as nullable fields, where null leaves a
 * hint unset and any assigned value states it.
 */
using BepInEx.Configuration;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.Configuration
{
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string Category;
        public bool? DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
    }
}
