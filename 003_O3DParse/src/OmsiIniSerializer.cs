using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace O3DParse;

/// <summary>
/// Allow custom deserialization for specific commands that are too complex to describe well in attributes
/// THIS ONLY APPLIES TO THE ROOT OF A COMMAND: IF YOU HAVE NESTED STRUCTS/CLASSES/COMMANDS, THE INNER TYPE CANNOT CUSTOMIZE!!!
/// (for that you need to do extra work, such as deserializing partially and using code to fixup the parse state)
/// Also limitation: You can't write your own serializer for class types that use commands in the constructor
/// because instances of class types will already be allocated by the time we call the serializer's Deserialize()
/// A mitigation would be to write another interface that is issued before object is constructed, but it's not worth the effort for now.
/// Also limitation: If you attempt to customize a serializer for a type other than struct|class, the scanner WILL miss it, so it will treat it like a literal command
/// </summary>
public interface IOmsiIniCommandCustomSerializer {

	/// <summary>
	/// target is passed by ref so a struct target can be replaced. lineNumber should end up past
	/// the last line consumed, as the Read helpers do, so later errors point at the right line.
	/// </summary>
	void Deserialize(ref object target, Type targetType, string command, IniFileReader reader, ref int lineNumber, object parent);

	void Serialize(object obj, Type objType, string commandName, TextWriter writer, object parent);

	/// <summary>
	/// Reads one value the way the built-in deserializer would, passing no parent.
	/// </summary>
	public static object ReadField(Type type, Type targetType, IniFileReader reader, ref int lineNumber) => OmsiIniSerializer<object>.DeserializeSimpleType(reader, type, ref lineNumber, null, targetType);

	internal static string ReadString(IniFileReader reader, ref int lineNumber) {
		Span<char> line = stackalloc char[256];
		int read = reader.ReadLine(line);
		// A negative count means there was no line left to read.
		if (read < 0) {
			throw new OmsiIniSerializationException("Reached the end of the file unexpectedly!", null, null, lineNumber);
		}
		// A count larger than the buffer means the line did not fit in 256 chars, so longer values
		// are rejected rather than cut short.
		if (read > line.Length) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a string! Line was too long to be parsed.", null, null, lineNumber);
		}
		line = line[..read];
		// Any text is accepted here, including an empty line, so the counter always moves once the
		// line has been read.
		lineNumber++;
		return line.ToString();
	}

	internal static int ReadInt(IniFileReader reader, ref int lineNumber) {
		Span<char> line = stackalloc char[256];
		int read = reader.ReadLine(line);
		if (read < 0) {
			throw new OmsiIniSerializationException("Reached the end of the file unexpectedly!", null, null, lineNumber);
		}
		if (read > line.Length) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a string! Line was too long to be parsed.", null, null, lineNumber);
		}
		line = line[..read];
		// lineNumber is advanced only after a successful parse, so the exception reports the
		// number of the line that failed. Surrounding whitespace and a leading sign are accepted.
		if (!int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dOut)) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as an int!", null, null, lineNumber);
		}
		lineNumber++;
		return dOut;
	}

	internal static uint ReadUInt(IniFileReader reader, ref int lineNumber) {
		Span<char> line = stackalloc char[256];
		int read = reader.ReadLine(line);
		if (read < 0) {
			throw new OmsiIniSerializationException("Reached the end of the file unexpectedly!", null, null, lineNumber);
		}
		if (read > line.Length) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a string! Line was too long to be parsed.", null, null, lineNumber);
		}
		line = line[..read];
		// Negative values fail to parse and throw.
		if (!uint.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint dOut)) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a uint!", null, null, lineNumber);
		}
		lineNumber++;
		return dOut;
	}

	internal static byte ReadByte(IniFileReader reader, ref int lineNumber) {
		Span<char> line = stackalloc char[256];
		int read = reader.ReadLine(line);
		if (read < 0) {
			throw new OmsiIniSerializationException("Reached the end of the file unexpectedly!", null, null, lineNumber);
		}
		if (read > line.Length) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a string! Line was too long to be parsed.", null, null, lineNumber);
		}
		line = line[..read];
		// Values outside 0 to 255 fail to parse and throw.
		if (!byte.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte dOut)) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a byte!", null, null, lineNumber);
		}
		lineNumber++;
		return dOut;
	}

	internal static float ReadFloat(IniFileReader reader, ref int lineNumber) {
		Span<char> line = stackalloc char[256];
		int read = reader.ReadLine(line);
		if (read < 0) {
			throw new OmsiIniSerializationException("Reached the end of the file unexpectedly!", null, null, lineNumber);
		}
		if (read > line.Length) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a string! Line was too long to be parsed.", null, null, lineNumber);
		}
		line = line[..read];
		// The files write numbers with a dot whatever the machine's culture.
		if (!float.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out float fOut)) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a float!", null, null, lineNumber);
		}
		lineNumber++;
		return fOut;
	}

	internal static bool ReadBool(ReadOnlySpan<char> truthVal, IniFileReader reader, ref int lineNumber) {
		Span<char> line = stackalloc char[256];
		int read = reader.ReadLine(line);
		if (read < 0) {
			throw new OmsiIniSerializationException("Reached the end of the file unexpectedly!", null, null, lineNumber);
		}
		if (read > line.Length) {
			throw new OmsiIniSerializationException($"Value of '{line.ToString()}' couldn't be parsed as a string! Line was too long to be parsed.", null, null, lineNumber);
		}
		line = line[..read];
		lineNumber++;
		// The whole line is compared ordinally and case-sensitively. Any other text, including an
		// empty line, yields false instead of an error.
		return line.SequenceEqual(truthVal);
	}

	/// <summary>
	/// Only the exact text "1" reads as true. "0", "true" or a blank line all read as false.
	/// </summary>
	internal static bool ReadBool(IniFileReader reader, ref int lineNumber) => ReadBool("1".AsSpan(), reader, ref lineNumber);
}

/// <summary>
/// Indicates the enclosing struct or class is an Omsi INI Command, parseable by OmsiIniSerializer
/// The enclosing struct or class MUST be tagged with the [Serializable] attribute to work properly
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
public sealed class OmsiIniCommandAttribute : Attribute {

	private readonly string commandIdentifier;

	public OmsiIniCommandAttribute(string commandIdentifier) {
		this.commandIdentifier = commandIdentifier;
	}

	public string CommandIdentifier => commandIdentifier;
}

/// <summary>
/// Indicates the enclosing type should use a custom serializer/deserializer to handle the parsing of the command
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true, AllowMultiple = false)]
public sealed class OmsiIniCommandSerializerAttribute<T> : Attribute where T : IOmsiIniCommandCustomSerializer {

	public OmsiIniCommandSerializerAttribute() {
	}
}

/// <summary>
/// Indicates the attributed type is a command that may be used as a custom command attribute
/// for a member variable in another command type. Refer to documentation on how to use
/// custom command attributes.
/// NOTE: Serialization may occur in a different order than is expected
/// i.e. with <![CDATA[SomeCommand := SomeInt, OmsiIniCommand2<SomeField>:;?C;bool SomeOtherInt]]>: The enclosed field (if it is serialized before or after bool SomeOtherInt) will not be deterministic
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = true)]
public sealed class OmsiIniDerivedCommandAttribute<T> : Attribute, IOmsiIniDerivedCommandAttribute {

	public OmsiIniDerivedCommandAttribute() {
	}
}

/// <summary>
/// Indicates the enclosing class or struct is an Omsi INI Command, parseable by OmsiIniSerializer
/// and the contents of the command are captured in their raw, literal form.
/// To be used for commands that you don't want to or can't easily serialize (because of missing structure or chaotic formatting)
/// This command MUST be applied to the root command of an INI file to capture its entire contents
/// (Due to how OmsiIniSerializer works, it is not possible to differentiate between two verbatim commands next to each other)
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
public sealed class OmsiIniVerbatimCommandAttribute : Attribute {
	public OmsiIniVerbatimCommandAttribute() {
	}
}

/// <summary>
/// Indicates the enclosing field is the comments of the containing command
/// </summary>
[AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
public sealed class OmsiIniCommentsAttribute : Attribute {

	private readonly bool postComments;

	/// <summary>
	/// false, the default, marks comments that come before the command. true marks those that
	/// follow it.
	/// </summary>
	public OmsiIniCommentsAttribute(bool postComments = false) {
		this.postComments = postComments;
	}

	/// <summary>
	/// Whether the field is for post-command comments
	/// </summary>
	public bool PostComments => postComments;
}


/// <summary>
/// Indicates the enclosing field is an optional value that might not be present in the INI file
/// </summary>
[AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
public sealed class OmsiIniOptionalAttribute : Attribute {

	private readonly object defaultValue;

	public OmsiIniOptionalAttribute(Object defaultValue = default) {
		this.defaultValue = defaultValue;
	}

	/// <summary>
	/// Value used as the default if the data is not present in the INI file, if missing the default will be the same
	/// as for a non-[OmsiIniOptional] attributed node.
	/// </summary>
	public object DefaultValue => defaultValue;
}

[AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
public sealed class OmsiIniCommandFileAttribute : Attribute {
	public OmsiIniCommandFileAttribute() {
	}
}

/// <summary>
/// Indicates the enclosing field should be skipped when serializing/deserializing commands!
/// </summary>
[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public sealed class OmsiIniSkipAttribute : Attribute {

	private readonly SkipSerialization skip;

	/// <summary>
	/// With no argument, the field is skipped both when reading and when writing.
	/// </summary>
	public OmsiIniSkipAttribute(SkipSerialization skip = SkipSerialization.Both) {
		this.skip = skip;
	}

	/// <summary>
	/// Whether the field should be skipped
	/// </summary>
	public SkipSerialization Skip => skip;
}
