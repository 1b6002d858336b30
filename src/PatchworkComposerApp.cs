/// <summary>
/// Shared rectangles; BLENDER_VIEWPORT is the fallback viewport for location layers without
/// graphics.
/// </summary>
public class PatchworkComposerApp {
	public static Rectangle4d BLENDER_VIEWPORT = new Rectangle4d( -0.45, -0.45, 0.9, 0.9 );	
	public static Rectangle4d CAMERA_VIEWPORT = new Rectangle4d( -0.5, -0.5, 1, 1 );	
	public static Rectangle4d CANONICAL_RECT = new Rectangle4d( 0.0, 0.0, 1.0, 1.0 );
}
