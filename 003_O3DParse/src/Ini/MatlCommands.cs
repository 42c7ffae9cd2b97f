using O3DParse.Ini.Attributes;

namespace O3DParse.Ini;

/// <summary>
/// Defines a bump map within the parent material. Only works within a material block, 
/// as it applies its effect to the parent material. Furthermore, this command always requires the four parameters!
/// </summary>
[OmsiIniCommand("matl_bumpmap")]
public class MatlBumpmapCommand
{
    /// <summary>
    /// Defaults to an empty string, not null, when no path has been assigned.
    /// </summary>
    public string path = string.Empty;
    /// <summary>
    /// Defaults to 0 until a value is read.
    /// </summary>
    public float strength;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines an environment map within the parent material. Only works within a material block, 
/// as it applies its effect to the parent material. 
/// </summary>
[OmsiIniCommand("matl_envmap")]
public class MatlEnvmapCommand
{
    public string path = string.Empty;
    /// <summary>
    /// Defaults to 0 until a value is read.
    /// </summary>
    public float reflectivity;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines an environment map mask within the parent material. Only works within a material block, 
/// as it applies its effect to the parent material. Only works in conjunction with a lightmap command
/// </summary>
[OmsiIniCommand("matl_envmap_mask")]
public class MatlEnvmapMaskCommand
{
    public string path = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines an lightmap within the parent material. Only works within a material block, 
/// as it applies its effect to the parentmaterial.
/// </summary>
[OmsiIniCommand("matl_lightmap")]
public class MatlLightmapCommand
{
    public string path = string.Empty;
    
    /// <summary>
    /// Marked optional with a null default, so var stays null when the line carries only a path.
    /// Callers must check it before use.
    /// </summary>
    [OmsiIniOptional(null)]
    public string? var;
    
    /// <summary>
    /// Null when the command carries no trailing comment. The same holds for the other comments
    /// fields in this file.
    /// </summary>
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines an nightmap within the parent material. Only works within a material block, as it applies its effect 
/// to the parent material.
/// </summary>
[OmsiIniCommand("matl_nightmap")]
public class MatlNightmapCommand
{
    public string path = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines a raindropmap within the parent material, some details unknown.
/// </summary>
[OmsiIniCommand("matl_raindropmap")]
public class MatlRaindropMap
{
    public string path = string.Empty;
    /// <summary>
    /// This variable has no optional marking, unlike the lightmap one. When unset it holds an empty
    /// string, never null.
    /// </summary>
    public string var = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines a transparency map within the parent material. Only works within a material block, as it applies its effect 
/// to the parent material.
/// </summary>
[OmsiIniCommand("matl_transmap")]
public class MatlTransmapCommand
{
    public string path = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines the alteration of a material texture's coordinates in X direction, i.e. continually moves the texture.
/// This command usually influences only the interal vertices of a model, so the alteration of a single vertex might 
/// influence other polygons of the model. Only works within a material block, as it applies its effect to the parent material. 
/// </summary>
[OmsiIniCommand("texcoordtransX")]
public class MatlTexCoordTransXCommand
{
    /// <summary>
    /// Same field and default as the Y variant. The two classes differ only in their keyword.
    /// </summary>
    public string var = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines the alteration of a material texture's coordinates in Y direction, i.e. continually moves the texture.
/// This command usually influences only the interal vertices of a model, so the alteration of a single vertex might 
/// influence other polygons of the model. Only works within a material block, as it applies its effect to the parent material. 
/// </summary>
[OmsiIniCommand("texcoordtransY")]
public class MatlTexCoordTransYCommand
{
    public string var = string.Empty;

    [OmsiIniComments(false)] 
    public string? comments = null;
}
