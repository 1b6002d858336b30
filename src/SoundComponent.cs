using UnityEngine;

// This is the base class for the Sound Components
// Mostly sub-classes overrides a base plus additional members.

public abstract class SoundComponent : ProjectComponent
{
}
