/*
 * Harmony postfix on Smelter.Spawn. After the smelter spawns output for an ore named item_clay or
 * item_claywhite, it also instantiates the matching brick prefab from ObjectDB at the output point
 * with the same stack size.
 */
using HarmonyLib;
using UnityEngine;
using BepInEx;

namespace BrickWalls.Patches
{

    [HarmonyPatch(typeof(Smelter), "Spawn")]
    class Smelter_Spawn_patch
    {

        /// <summary>
        /// Harmony fills ___m_outputPoint from the smelter's private m_outputPoint field. A brick
        /// prefab missing from ObjectDB is skipped without error.
        /// </summary>
        private static void Postfix(string ore, int stack, Transform ___m_outputPoint)
        {
            if (ore.Equals("item_clay"))
            {
                GameObject item = ObjectDB.instance.GetItemPrefab("item_clay_brick");
                if (item != null)
                {
                    Object.Instantiate(item, ___m_outputPoint.position, ___m_outputPoint.rotation).GetComponent<ItemDrop>().m_itemData.m_stack = stack;
                }
            }
            else if (ore.Equals("item_claywhite"))
            {
                GameObject item = ObjectDB.instance.GetItemPrefab("item_claywhite_brick");
                if (item != null)
                {
                    Object.Instantiate(item, ___m_outputPoint.position, ___m_outputPoint.rotation).GetComponent<ItemDrop>().m_itemData.m_stack = stack;
                }
            }
        }
    }

}
