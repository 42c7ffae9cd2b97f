// Stand-in for OmsiHook: OMSI 2 cannot run here. Views of lists and arrays in the simulated memory.
// An array is Delphi-style: its length stands as int just before the items its address names.
namespace OmsiHook;

public abstract class MemArrayBase<T> : OmsiObject
{
    public abstract T[] WrappedArray { get; }

    public virtual int Count => Address == 0 ? 0 : Memory.ReadMemory<int>(Address - 4);
}

/// <summary>A list of object pointers: the pointer array at +0x04, the count at +0x08.</summary>
public partial class MemArrayList<T> : MemArrayBase<T> where T : OmsiObject, new()
{
    public override int Count => Read<int>(Layout.ListCount);

    public override T[] WrappedArray
    {
        get
        {
            int items = Read<int>(Layout.ListItems);
            return Enumerable.Range(0, Count).Select(i => At<T>(Memory, Memory.ReadMemory<int>(items + i * 4))!).ToArray();
        }
    }
}

public partial class OmsiMyOmsiList<T> : OmsiObject where T : OmsiObject, new()
{
    public MemArrayList<T> FList => At<MemArrayList<T>>(Memory, Read<int>(Layout.ListOwnerFList))!;
}

/// <summary>An array of string pointers.</summary>
public partial class MemArrayString : MemArrayBase<string>
{
    public override string[] WrappedArray =>
        Enumerable.Range(0, Count).Select(i => Memory.ReadString(Memory.ReadMemory<int>(Address + i * 4))).ToArray();
}

public partial class MemArrayStringDict : MemArrayString
{
    public int this[string item] => Array.IndexOf(WrappedArray, item);

    public bool Contains(string item) => this[item] >= 0;
}
