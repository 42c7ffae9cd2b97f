using System.Globalization;
using System.Reflection;
using System.Text;

namespace O3DParse;

/// <summary>
/// Reads an OMSI ini file into T and writes it back, by the attributes of the command types.
/// The fields of T are the commands the file may hold (an array where one may repeat). A command
/// is its [identifier] line, then one line per value field in declaration order, then the
/// commands its command-typed fields take. Free lines before a command are its comments; a
/// command T does not know is kept as comment lines of the next one.
/// </summary>
public class OmsiIniSerializer<T>
{
    private readonly IniFileReader reader;
    private readonly StringBuilder comments = new();
    private readonly char[] buffer = new char[256];
    private int lineNumber = 1;

    private OmsiIniSerializer(IniFileReader reader)
    {
        this.reader = reader;
    }

    public static T Deserialize(TextReader textReader)
    {
        var serializer = new OmsiIniSerializer<T>(new IniFileReader(textReader));
        object root = Activator.CreateInstance(typeof(T))!;
        serializer.ReadCommands(root, true);
        return (T)root;
    }

    public static void Serialize(T obj, TextWriter writer)
    {
        var ini = new IniWriter { NewLine = writer.NewLine };
        WriteCommands(obj!, ini);
        writer.Write(ini.ToString());
    }

    /// <summary>
    /// Reads one value of type from its line(s): a number, a bool ("1" is true), an enum by its
    /// number, a struct such as Vector3 field by field, an array as its length and then its items.
    /// targetType is the command the value belongs to.
    /// </summary>
    public static object DeserializeSimpleType(IniFileReader reader, Type type, ref int lineNumber, object? parent, Type targetType)
    {
        if (type == typeof(string)) return IOmsiIniCommandCustomSerializer.ReadString(reader, ref lineNumber);
        if (type == typeof(float)) return IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
        if (type == typeof(int)) return IOmsiIniCommandCustomSerializer.ReadInt(reader, ref lineNumber);
        if (type == typeof(uint)) return IOmsiIniCommandCustomSerializer.ReadUInt(reader, ref lineNumber);
        if (type == typeof(byte)) return IOmsiIniCommandCustomSerializer.ReadByte(reader, ref lineNumber);
        if (type == typeof(bool)) return IOmsiIniCommandCustomSerializer.ReadBool(reader, ref lineNumber);
        if (type.IsEnum) return Enum.ToObject(type, IOmsiIniCommandCustomSerializer.ReadInt(reader, ref lineNumber));
        if (type.IsArray)
        {
            var array = Array.CreateInstance(type.GetElementType()!, IOmsiIniCommandCustomSerializer.ReadInt(reader, ref lineNumber));
            for (int i = 0; i < array.Length; i++)
            {
                array.SetValue(DeserializeSimpleType(reader, type.GetElementType()!, ref lineNumber, parent, targetType), i);
            }
            return array;
        }
        if (type.IsValueType && !type.IsPrimitive)
        {
            object value = Activator.CreateInstance(type)!;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                field.SetValue(value, DeserializeSimpleType(reader, field.FieldType, ref lineNumber, parent, targetType));
            }
            return value;
        }
        throw new OmsiIniSerializationException($"{targetType.Name} has a field of type {type.Name}, which no line can hold!", null, null, lineNumber);
    }

    /// <summary>
    /// Reads the commands that belong to owner. Below the root, the first command owner does not
    /// take ends its list and is left for the levels above.
    /// </summary>
    private void ReadCommands(object owner, bool root)
    {
        for (string? line; (line = PeekLine()) is not null;)
        {
            FieldInfo? field = null;
            Type? command = null;
            if (line.Length > 2 && line[0] == '[' && line[line.Length - 1] == ']')
            {
                field = FindCommandField(owner.GetType(), line.Substring(1, line.Length - 2), out command);
                if (field is null && !root)
                {
                    return;
                }
            }
            if (field is null)
            {
                ReadComment();
                continue;
            }
            reader.ReadLine(buffer);
            lineNumber++;
            object value = ReadCommand(command!, line, owner);
            Type fieldType = CommandType(field.FieldType)!;
            if (!fieldType.IsInstanceOfType(value))
            {
                // An older form listed as derived: its values move over by field name.
                object newer = Activator.CreateInstance(fieldType)!;
                foreach (FieldInfo from in value.GetType().GetFields())
                {
                    if (fieldType.GetField(from.Name) is { } to && to.FieldType == from.FieldType)
                    {
                        to.SetValue(newer, from.GetValue(value));
                    }
                }
                value = newer;
            }
            if (field.FieldType.IsArray)
            {
                var old = (Array?)field.GetValue(owner);
                var array = Array.CreateInstance(fieldType, (old?.Length ?? 0) + 1);
                old?.CopyTo(array, 0);
                array.SetValue(value, array.Length - 1);
                value = array;
            }
            field.SetValue(owner, value);
        }
    }

    private object ReadCommand(Type type, string command, object parent)
    {
        string? preComments = comments.Length > 0 ? comments.ToString() : null;
        comments.Clear();
        object? target = type.IsAbstract ? null : Activator.CreateInstance(type);
        if (CustomSerializer(type) is { } custom)
        {
            custom.Deserialize(ref target!, type, command, reader, ref lineNumber, parent);
        }
        else
        {
            foreach (FieldInfo field in ValueFields(type, SkipSerialization.Deserialization))
            {
                var optional = field.GetCustomAttribute<OmsiIniOptionalAttribute>();
                string? next = optional is null ? null : PeekLine();
                if (optional is not null && (next is null || next.Trim().Length == 0 || next.StartsWith("[")))
                {
                    if (optional.DefaultValue is not null)
                    {
                        field.SetValue(target, optional.DefaultValue);
                    }
                    continue;
                }
                field.SetValue(target, DeserializeSimpleType(reader, field.FieldType, ref lineNumber, target, type));
            }
        }
        CommentsField(target!.GetType())?.SetValue(target, preComments);
        ReadCommands(target, false);
        return target;
    }

    private string? PeekLine()
    {
        int length = reader.Peek(buffer);
        return length < 0 ? null : new string(buffer, 0, Math.Min(length, buffer.Length));
    }

    private void ReadComment()
    {
        int length;
        while ((length = reader.ReadLine(buffer)) > buffer.Length)
        {
            comments.Append(buffer);
        }
        comments.Append(buffer, 0, length).AppendLine();
        lineNumber++;
    }

    private static void WriteCommands(object owner, TextWriter writer)
    {
        foreach (FieldInfo field in Fields(owner.GetType(), SkipSerialization.Serialization))
        {
            object? value = CommandType(field.FieldType) is null ? null : field.GetValue(owner);
            if (value is Array array)
            {
                foreach (object command in array)
                {
                    WriteCommand(command, owner, writer);
                }
            }
            else if (value is not null)
            {
                WriteCommand(value, owner, writer);
            }
        }
    }

    private static void WriteCommand(object command, object parent, TextWriter writer)
    {
        Type type = command.GetType();
        writer.Write((string?)CommentsField(type)?.GetValue(command));
        string name = $"[{type.GetCustomAttribute<OmsiIniCommandAttribute>()!.CommandIdentifier}]";
        if (CustomSerializer(type) is { } custom)
        {
            custom.Serialize(command, type, name, writer, parent);
        }
        else
        {
            writer.WriteLine(name);
            foreach (FieldInfo field in ValueFields(type, SkipSerialization.Serialization))
            {
                object? value = field.GetValue(command);
                if (value is not null || !field.IsDefined(typeof(OmsiIniOptionalAttribute)))
                {
                    SerializeSimpleType(value, field.FieldType, writer);
                }
            }
        }
        WriteCommands(command, writer);
    }

    private static void SerializeSimpleType(object? value, Type type, TextWriter writer)
    {
        if (value is bool flag) writer.WriteLine(flag ? "1" : "0");
        else if (type.IsEnum) writer.WriteLine(Convert.ToInt64(value));
        else if (value is float number) writer.WriteLine(number);
        else if (type == typeof(string) || type.IsPrimitive) writer.WriteLine(value);
        else if (type.IsArray)
        {
            var array = (Array?)value ?? Array.CreateInstance(type.GetElementType()!, 0);
            writer.WriteLine(array.Length);
            foreach (object? item in array)
            {
                SerializeSimpleType(item, type.GetElementType()!, writer);
            }
        }
        else
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                SerializeSimpleType(field.GetValue(value), field.FieldType, writer);
            }
        }
    }

    /// <summary>
    /// The public fields of type, base class first. A field hiding one of its base takes that
    /// place; fields skipped in the given direction are left out.
    /// </summary>
    private static List<FieldInfo> Fields(Type type, SkipSerialization direction)
    {
        var chain = new Stack<Type>();
        for (Type? t = type; t is not null; t = t.BaseType)
        {
            chain.Push(t);
        }
        var fields = new List<FieldInfo>();
        foreach (Type t in chain)
        {
            foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                int hidden = fields.FindIndex(f => f.Name == field.Name);
                if (hidden >= 0) fields[hidden] = field;
                else fields.Add(field);
            }
        }
        fields.RemoveAll(f => ((f.GetCustomAttribute<OmsiIniSkipAttribute>()?.Skip ?? SkipSerialization.None) & direction) != 0);
        return fields;
    }

    private static IEnumerable<FieldInfo> ValueFields(Type type, SkipSerialization direction) =>
        Fields(type, direction).Where(f => !f.IsDefined(typeof(OmsiIniCommentsAttribute)) && CommandType(f.FieldType) is null);

    private static FieldInfo? CommentsField(Type type) =>
        Fields(type, SkipSerialization.None).FirstOrDefault(f => f.GetCustomAttribute<OmsiIniCommentsAttribute>() is { PostComments: false });

    /// <summary>
    /// The command type a field holds (alone, in an array or as a nullable struct), or null.
    /// </summary>
    private static Type? CommandType(Type fieldType)
    {
        Type type = fieldType.IsArray ? fieldType.GetElementType()! : Nullable.GetUnderlyingType(fieldType) ?? fieldType;
        return type.IsDefined(typeof(OmsiIniCommandAttribute), false) ? type : null;
    }

    /// <summary>
    /// The field of owner that takes the command named name, either its own command type or one
    /// the type lists with OmsiIniDerivedCommand.
    /// </summary>
    private static FieldInfo? FindCommandField(Type owner, string name, out Type? command)
    {
        foreach (FieldInfo field in Fields(owner, SkipSerialization.Deserialization))
        {
            if (CommandType(field.FieldType) is not { } type)
            {
                continue;
            }
            var derived = type.GetCustomAttributes(false).OfType<IOmsiIniDerivedCommandAttribute>().Select(a => a.GetType().GetGenericArguments()[0]);
            command = derived.Prepend(type).FirstOrDefault(t => !t.IsAbstract && t.GetCustomAttribute<OmsiIniCommandAttribute>()?.CommandIdentifier == name);
            if (command is not null)
            {
                return field;
            }
        }
        command = null;
        return null;
    }

    private static IOmsiIniCommandCustomSerializer? CustomSerializer(Type type)
    {
        Type? attribute = type.GetCustomAttributes(true).Select(a => a.GetType())
            .FirstOrDefault(a => a.IsGenericType && a.GetGenericTypeDefinition() == typeof(OmsiIniCommandSerializerAttribute<>));
        return attribute is null ? null : (IOmsiIniCommandCustomSerializer)Activator.CreateInstance(attribute.GetGenericArguments()[0])!;
    }

    /// <summary>
    /// Writes numbers with a dot whatever the culture, and floats so that they read back the same.
    /// </summary>
    private sealed class IniWriter : StringWriter
    {
        public IniWriter() : base(CultureInfo.InvariantCulture)
        {
        }

        public override void Write(float value) => Write(value.ToString("R", FormatProvider));
    }
}

public class OmsiIniSerializationException : Exception
{
    public OmsiIniSerializationException(string? message = null, Exception? innerException = null, string? command = null, int lineNumber = -1)
        : base(lineNumber < 0 ? message : $"Line {lineNumber}: {message}", innerException)
    {
        Command = command;
        LineNumber = lineNumber;
    }

    public string? Command { get; }

    /// <summary>
    /// Number of the line the error is on, counted from 1; -1 when not known.
    /// </summary>
    public int LineNumber { get; }
}

/// <summary>
/// Lets the serializer find the OmsiIniDerivedCommand attributes whatever their type argument.
/// </summary>
public interface IOmsiIniDerivedCommandAttribute
{
}
