/*
 * Layout contract: add or remove components, lay out a container, and compute its minimum and
 * preferred sizes as Vector2.
 */
using UnityEngine;

public interface awt_LayoutManager {

	  void addLayoutComponent(string name, awt_Component component);

	  void layoutContainer(awt_Container parent);

	  Vector2 minimumLayoutSize(awt_Container parent);

	  Vector2 preferredLayoutSize(awt_Container parent);

	  void removeLayoutComponent(awt_Component component);
}
