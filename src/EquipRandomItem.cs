using UnityEngine;

/// <summary>
/// Click on this object to equip a random item that lives in its inventory.
/// </summary>

[AddComponentMenu("NGUI/Examples/Equip Random Item")]
public class EquipRandomItem : MonoBehaviour
{
	public InvEquipment equipment;

	void OnClick ()
	{
		if (equipment == null) return;
		// Uses only the first database, which must exist.
		var db = InvDatabase.list[0];
		var items = db.items;

		if (items.Count > 0)
		{
			int maxQuality = 12;
			// The upper bound is exclusive, so id is always a valid index. The index also serves
			// as the item id.
			int id = Random.Range(0, items.Count);
			InvBaseItem baseItem = items[id];
			InvGameItem item = new InvGameItem(id, baseItem);
			item.quality = (InvGameItem.Quality)Random.Range(0, maxQuality);
			item.itemLevel = NGUITools.RandomRange(baseItem.minItemLevel, baseItem.maxItemLevel);
			equipment.Equip(item);
		}
	}
}
