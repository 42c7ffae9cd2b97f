using System;
using O3DParse.Ini.Attributes;

namespace O3DParse.Ini;

/// <summary>
/// Defines a sound file under a parent <c>sound_def</c> file. Sound paths are always relative to the location of the <c>sound_def</c> file.
/// </summary>
[Serializable]
[OmsiIniCommand("sound")]
public class SoundCommand
{
    /// <summary>
    /// Relative to the sound_def file, so resolve it against that file's folder rather than the
    /// working directory.
    /// </summary>
    public string path = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Defines an OMSI 2 sound file under a parent <c>sound_def</c> file. OMSI 2 sounds are not available in OMSI 1, and visceversa. 
/// Sound paths are always relative to the location of the <c>sound_def</c> file.
/// </summary>
[Serializable]
[OmsiIniCommand("sound_ai")]
public class SoundAICommand
{
    /// <summary>
    /// The same relative-path rule applies as for sound paths.
    /// </summary>
    public string path = string.Empty;
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}
