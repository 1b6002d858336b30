/*
 * Callbacks from a GridViewerPanel source; every one except gridContentsChanged also passes the
 * CardViewer involved, covering selection, mouse-over, creation and deletion.
 */
using UnityEngine;

public interface GridViewerListener {

	  void selectionChanged(GridViewerPanel source, CardViewer cardViewer);

	  void mouseOverChanged(GridViewerPanel source, CardViewer overCardViewer);

	  void gridContentsChanged(GridViewerPanel source);

	  void cardViewerCreated(GridViewerPanel source, CardViewer cardViewer);

	  void cardViewerDeleted(GridViewerPanel source, CardViewer cardViewer);
}
