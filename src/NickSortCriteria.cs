/*
 * Holds the ordered sort keys for nick lists, the first most significant, starting as prefix,
 * nick, user host, all ascending.
 */
using System.Collections.Generic;

namespace monochrome {

public class NickSortCriteria {
	public LinkedList<Elem> Elems = new LinkedList<Elem>(
		new List<Elem> {
			new Elem(tagPrefix),
			new Elem(tagNick),
			new Elem(tagUserHost)
		});

	public static readonly string tagPrefix = "prefix";
	public static readonly string tagNick = "nick";
	public static readonly string tagUserHost = "userhost";

	public class Elem {
		public string tag;
		public bool descending;
		public Elem(string tag_, bool desc_ = false) {
			this.tag = tag_;
			this.descending = desc_;
		}
	}

	public
	NickSortCriteria()
	{
	}

	public void
	Add(string tag)
	{
		// Adding the key already first flips its direction; any other key moves to the front
		// ascending.
		var first = this.Elems.First;
		if (first != null && first.Value.tag == tag) {
			first.Value.descending = !first.Value.descending;
			return;
		}
		this.Remove(tag);
		this.Elems.AddFirst(new Elem(tag));
	}

	public void
	Remove(string tag)
	{
		var node = this.Elems.First;
		while (node != null) {
			// Next is read before removal, since a removed node is detached.
			var next = node.Next;
			if (node.Value.tag == tag) {
				this.Elems.Remove(node);
			}
			node = next;
		}
	}
} // class NickSortCriteria
} // namespace monochrome
