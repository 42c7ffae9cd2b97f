using System;
using O3DParse.Ini.Attributes;

namespace O3DParse.Ini;

/// <summary>
/// To be used with <c>varplane</c> commands. The number of paths must match the number of iterations 
/// of the parent <c>varplane</c> command. Each path points to a dynamic value to be used in each 
/// iteration of the <c>varplane</c>. The resulting value can then be used as a parameter of other 
/// subcommands of the <c>varplane</c> command. Only works within a varplane block, as it defines 
/// subvalues inside this block. Example: <c>varnamelist (gebaeude/tuer_nr.var)</c>
/// </summary>
[OmsiIniCommand("varnamelist")]
public class VarNameListCommand
{
    /// <summary>
    /// Defaults to an empty array, so a command with no paths gives a count of zero rather than
    /// null. That count is what must match the varplane iteration count.
    /// </summary>
    public string[] paths = Array.Empty<string>();
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// To be used with <c>varplane</c> commands. The number of paths must match the number of iterations 
/// of the parent <c>varplane</c> command. Each path points to a dynamic string to be used in each 
/// iteration of the <c>varplane</c>. The resulting string can then be used as a parameter of other 
/// subcommands of the <c>varplane</c> command. Only works within a varplane block, as it defines 
/// substrings inside this block. This command has been added into the game with update v2.1.025, 
/// so it may not be supported by all OMSI versions!
/// </summary>
[OmsiIniCommand("stringvarnamelist")]
public class StringVarNameListCommand
{
    /// <summary>
    /// Same default as varnamelist: an empty array, never null.
    /// </summary>
    public string[] paths = Array.Empty<string>();
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Executes a script, path coordinates to an <c>.osc</c>-script. Additionaly, any scripted parameters must be attached as in example: 
/// <c>script "mega/UR730_umleitung_aktiv.osc" bool("var_Var1 = 1") bool("var_Var2 = 0") bool("var_Var3 = 0") int("var_Anz0 = 6")</c>.
/// If the <c>script</c> command is used outside of an actual script declaration, the referenced path script will 
/// always be executed at the beginning of the simulation, even before the main scripts execute.
/// </summary>
[OmsiIniCommand("script")]
public class ScriptCommand
{
    /// <summary>
    /// Held as an array, so one command can carry several entries. It is empty, not null, when none
    /// were read.
    /// </summary>
    public string[] paths = Array.Empty<string>();
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}

/// <summary>
/// Declares a splitted constfile (.osm), what allows building constant files of unlimited size. This command may ONLY be used 
/// inside constant files! Like a script, path coordinates to another constant file have to be placed behind the command. 
/// The first constant file has to inherit a <c>constfile</c> command itself and has to be used as dependency of 
/// the file declared in this command. At loading of the chain of <c>constfile</c>-files, OMSI will only process 
/// one single constant map, located at the very beginning of the chain (i.e. the file that <b>uses</b> the 
/// <c>constfile</c> command.
/// </summary>
[OmsiIniCommand("constfile")]
public class ConstFileCommand
{
    /// <summary>
    /// Empty array by default, never null, so callers can take its length without a check.
    /// </summary>
    public string[] paths = Array.Empty<string>();
    
    [OmsiIniComments(false)] 
    public string? comments = null;
}
