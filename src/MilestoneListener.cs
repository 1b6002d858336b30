/*
 * A single callback that passes the MilestoneManager source and a MilestoneSequence.
 */
using UnityEngine;

public interface MilestoneListener {

	  void milestoneChanged(MilestoneManager source, MilestoneSequence sequence);
}
