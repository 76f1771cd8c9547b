/*
 * Declares two nested ConfigPanel helpers: a row of label, value, state and H, and a search group
 * holding PanelCard and float lists.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// As a struct, a MonRow is copied on assignment, so editing a copy leaves the stored row
        /// unchanged.
        /// </summary>
        private struct MonRow { internal string Label; internal string Value; internal int State; internal float H; }

        private sealed partial class SearchGroup
        {
            /// <summary>
            /// Readonly fixes the list reference only, so contents change in place.
            /// </summary>
            internal readonly System.Collections.Generic.List<PanelCard> Cards = new System.Collections.Generic.List<PanelCard>();
            internal readonly System.Collections.Generic.List<float> Scores = new System.Collections.Generic.List<float>();
        }
    }
}
