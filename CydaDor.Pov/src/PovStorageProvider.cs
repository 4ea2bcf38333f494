using System;
using HarmonyLib;
using Valheiman.Api;

namespace CydaDor {
  // Path of Valheiman's equipment cells kept in our inventory rows: PoV asks for a cell's item and
  // puts items in through this, and PovLink's table says where each cell is.
  public class PovStorageProvider : IStorageProvider {
    private static readonly Func<Inventory, string, ItemDrop.ItemData> find =
      AccessTools.MethodDelegate<Func<Inventory, string, ItemDrop.ItemData>>(AccessTools.Method("CydaDor.PovLink:Find"));
    private static readonly Func<Inventory, string, ItemDrop.ItemData, bool> putIn =
      AccessTools.MethodDelegate<Func<Inventory, string, ItemDrop.ItemData, bool>>(AccessTools.Method("CydaDor.PovLink:PutIn"));

    public ItemDrop.ItemData Find(Inventory inv, string cell) => inv == null || cell == null ? null : find(inv, cell);
    public bool PutIn(Inventory inv, string cell, ItemDrop.ItemData item) => inv != null && cell != null && putIn(inv, cell, item);
  }
}
