/*
 * Round-trips OMSI text through OmsiIniSerializer. Read parses a string into a type, and Write
 * serializes it back with "\n" line ends. Lines builds input with the same line ends, so written
 * text can be compared exactly with the input. The tests check that commands, their comments and
 * unknown lines survive a read and a write, and that errors carry a line number.
 */
using System.Globalization;
using O3DParse.Ini;

namespace O3DParse.Tests;

public class O3DParseTests
{
    /// <summary>
    /// Holds only a [description] block, so that command can be read and written on its own.
    /// </summary>
    public class DescribedFile
    {
        public DescriptionCommand? description;
    }

    private static T Read<T>(string text) => OmsiIniSerializer<T>.Deserialize(new StringReader(text));

    private static string Write<T>(T obj)
    {
        // Fixing NewLine keeps the output identical to text built by Lines on any platform.
        var writer = new StringWriter { NewLine = "\n" };
        OmsiIniSerializer<T>.Serialize(obj, writer);
        return writer.ToString();
    }

    private static string Lines(params string[] lines) => string.Join("\n", lines) + "\n";

    // Numbers are written with a dot: every test runs under a culture that writes a comma.
    public O3DParseTests() => Thread.CurrentThread.CurrentCulture = new CultureInfo("cs-CZ");

    [Fact]
    public void Spline_part_reads_its_commands_and_writes_them_back()
    {
        // The text before the first command ("road") and the blank line after [length] are kept as
        // comments of the commands that follow. [scaleTexByLength] attaches to the texture before
        // it.
        var spline = Read<OmsiSpline>(Lines("road", "[length]", "12.5", "", "[texture]", "road.bmp", "[scaleTexByLength]",
            "[texture]", "walk.bmp", "[profile]", "1", "[profilepnt]", "-3.5", "0", "0", "0",
            "[profilepnt]", "3.5", "0.0174532923847437", "1", "0", "[path]", "0", "1.5", "0", "3.5", "1", "[tree]", "1", "[halfcantwidth]", "2"));

        Assert.Equal(12.5f, spline.length!.length);
        Assert.Equal("road\n", spline.length.comments);
        Assert.Equal(new[] { "road.bmp", "walk.bmp" }, spline.texture!.Select(t => t.path));
        Assert.NotNull(spline.texture![0].scaleTexByLength);
        Assert.Equal("\n", spline.texture[0].comments);
        Assert.Equal(new System.Numerics.Vector2(3.5f, 0.0174532923847437f), spline.profiles!.Single().points[1].pos);
        // [path] is the older form of [path_2]; the unknown [tree] stays behind as comment lines.
        Assert.Equal(3.5f, spline.paths!.Single().width);
        Assert.Equal("[tree]\n1\n", spline.halfCantWidth!.comments);

        // One write normalises the text; for example, [path] becomes [path_2] with an added 0
        // line. A second read and write must therefore reproduce it exactly.
        string written = Write(spline);
        var again = Read<OmsiSpline>(written);
        Assert.Equal(written, Write(again));
        Assert.Equal(spline.profiles![0].points[1].pos, again.profiles![0].points[1].pos);
        Assert.Contains("[path_2]\n0\n1.5\n0\n3.5\n1\n0\n", written);
    }

    [Theory]
    [InlineData(14, "1", "p.sli", "5", "4", "6", "10.5", "-2.25", "0", "0", "30", "0", "0", "0.1", "0.2", "0.5", "1", "0", "0", "0", "mirror")]
    [InlineData(8, "p.sli", "5", "4", "10.5", "-2.25", "0", "0", "30", "0", "0", "0.1", "0.2", "0.5", "1", "false")]
    public void Map_tile_spline_entries_follow_the_tile_version(int version, params string[] values)
    {
        // The [spline_h] entry gets every value. [spline] and [splineAbschnitt] get the same
        // values without 0.2, which spline_h reads as its extra deltaHeight field. Version 14
        // lines carry more fields than version 8 and end in "mirror" rather than "false".
        string tile = Lines(new[] { "[version]", version.ToString(), "[spline_h]" }.Concat(values)
            .Concat(new[] { "[spline_terrain_align_2]", "2", "[spline]" }).Concat(values.Where(v => v != "0.2"))
            .Concat(new[] { "[splineAbschnitt]" }).Concat(values.Where(v => v != "0.2")).ToArray());
        var map = Read<OmsiMapTile>(tile);

        var splineH = map.splines![0];
        Assert.IsType<SplineHCommand>(splineH);
        Assert.Equal((10.5f, 0.2f, 1f, version >= 14), (splineH.pos.X, splineH.deltaHeight, splineH.cantEnd, splineH.mirror));
        // [spline_terrain_align_2] binds to the spline entry before it.
        Assert.Equal(2, splineH.splineTerrainAlign!.alignTerrain);
        Assert.Equal((0f, 0.5f), (map.splines[1].deltaHeight, map.splines[1].cantStart));
        Assert.IsType<SplineAbschnittCommand>(map.splines[2]);
        // The tile must come back character for character.
        Assert.Equal(tile, Write(map));
    }

    [Fact]
    public void Description_block_keeps_its_lines_up_to_end()
    {
        string text = Lines("[description]", "Line one", "", new string('x', 300), "[end]");
        var file = Read<DescribedFile>(text);

        // Blank lines and a 300-character line are kept verbatim up to [end], each ending in "\n".
        Assert.Equal("Line one\n\n" + new string('x', 300) + "\n", file.description!.description);
        Assert.Equal(text, Write(file));
    }

    [Fact]
    public void Errors_name_the_line()
    {
        var number = Assert.Throws<OmsiIniSerializationException>(() => Read<OmsiMapTile>(Lines("[version]", "14", "[spline]", "1", "p.sli", "5", "4", "6", "10,5")));
        Assert.Equal(9, number.LineNumber);
        var end = Assert.Throws<OmsiIniSerializationException>(() => Read<DescribedFile>(Lines("[description]", "one", "", "two")));
        Assert.Equal(5, end.LineNumber);
    }
}
