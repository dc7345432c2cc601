using System;
using System.Collections.Generic;
using UnityEngine;

/* A scrolling list of any length that keeps only a page of item objects (made from itemTemplate): as the
 * list scrolls, populateItems(offset, count, items) fills them from item #offset on and returns how many it filled.
 */
public class InfiniteScroll : MonoBehaviour
{
	[SerializeField] private GameObject itemTemplate;
	[SerializeField] private float itemHeight = 120f;
	[SerializeField] private int itemsPerPage = 8;
	[SerializeField] private UIScrollView scrollView;

	public int totalNumberOfItems;
	public Func<int, int, List<GameObject>, int> populateItems;

	protected readonly List<GameObject> items = new List<GameObject>();
	protected int offset;

	public void Init()
	{
		if (itemTemplate != null)
			itemTemplate.SetActive(false);
		while (items.Count < itemsPerPage)
		{
			GameObject item = itemTemplate != null ? (GameObject)Instantiate(itemTemplate) : new GameObject("Item");
			GameObjectTools.AddChild(ContentRoot(), item.transform);
			items.Add(item);
		}
		offset = 0;
		RepopulatePages();
	}

	public void Clear()
	{
		totalNumberOfItems = 0;
		foreach (GameObject item in items)
			item.SetActive(false);
	}

	public void JumpToItem(int index)
	{
		offset = Mathf.Clamp(index, 0, Mathf.Max(0, totalNumberOfItems - items.Count));
		if (scrollView != null)
			scrollView.transform.localPosition = new Vector3(scrollView.transform.localPosition.x, offset * itemHeight, scrollView.transform.localPosition.z);
		RepopulatePages();
	}

	// Fills the item objects again from the current offset (after the list changed).
	public void RepopulatePages()
	{
		offset = Mathf.Clamp(offset, 0, Mathf.Max(0, totalNumberOfItems - items.Count));
		foreach (GameObject item in items)
			item.SetActive(false);
		int filled = populateItems != null ? populateItems(offset, Mathf.Min(items.Count, totalNumberOfItems - offset), items) : 0;
		for (int i = 0; i < filled; i++)
			items[i].transform.localPosition = new Vector3(0f, -(offset + i) * itemHeight, 0f);
	}

	private Transform ContentRoot()
	{
		return itemTemplate != null ? itemTemplate.transform.parent : transform;
	}

	// Moves the page along as the list is scrolled.
	protected virtual void Update()
	{
		if (scrollView == null || items.Count == 0)
			return;
		int first = Mathf.Clamp(Mathf.FloorToInt(scrollView.transform.localPosition.y / itemHeight), 0, Mathf.Max(0, totalNumberOfItems - items.Count));
		if (first != offset)
		{
			offset = first;
			RepopulatePages();
		}
	}
}
