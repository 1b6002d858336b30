/**
        Provides default locations & formats for various layers (raw scan, layer scan, toon).
        Supports replacement patterns - the defaults are %1$s.%2$s_L%3$s.png where the first variable
        is project name / button name and the second is layer, the third is frame number.

        TEMP and SNAPSHOT types are also DEPRECATED. You should placed a temp path directly on the SceneManager
        and override the naming format accordingly.

        Snapshot type is still used, provided by the scene.getSnapshotIcon method.
    */
public class IOFileType
{
    public static IOFileType COLLADA = new IOFileType("ART", true);
    public static IOFileType ANIMATION_ROOT = new IOFileType("ASSET", false);
    public static IOFileType RAW_SCANS = new IOFileType("ART", true);
    public static IOFileType LAYER_SCANS = new IOFileType("ASSET", true);
    public static IOFileType LAYER_RENDERS = new IOFileType("ASSET", false);
    //** @deprecated Use a SceneManager.TEMP_DIR string instead and override SceneManager naming - ScanManager; makes no sense to store these in the project folder.
    public static IOFileType TEMP = new IOFileType("ART", false);
    //** @deprecated Use the local library instead - snapshot handles writing to a temp folder and accessing that for you.
    //** @see Scene.getSnapshotIcon
    public static IOFileType SNAPSHOT = new IOFileType("ART", false);
    public static IOFileType SOUND = new IOFileType("ASSET", false);
    public static IOFileType PUBLISH = new IOFileType("ASSET", false);

    private bool m_isImageType;
    private string m_parentDir;
    /// <summary>
    /// The property names the parent folder group, ART or ASSET. isImageType marks whether the
    /// files are images.
    /// </summary>
    private IOFileType(string property, bool isImageType)
    {
        m_parentDir = property;
        m_isImageType = isImageType;
    }

    /**
        The __default__ filename pattern used in this system. This is what you need to change to change default
        scan formats and image extensions.
    */
    public string getDefaultFilenamePattern()
    {
        // Builds "%1$s.%2$s_L%3$s.png", for example "proj.btn_L2.png" once the three fields are
        // filled.
        return "%1$s" + '.' + /*button*/ "%2$s" + "_L" + /*layer*/"%3$s" + ".png";
    }

    public bool isImageType()
    {
        return m_isImageType;
    }

    public string getParentDir()
    {
        return m_parentDir;
    }
}
