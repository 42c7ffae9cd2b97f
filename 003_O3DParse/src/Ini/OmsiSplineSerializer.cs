/*
 * Reads and writes the map-tile spline commands [spline], [spline_h] and [splineAbschnitt] as one
 * value per line, using the abstract model GenericSplineCommand with three empty subclasses that
 * only pick the command name. Deserialize builds the subclass asked for, then fills the fields in
 * a fixed order, skipping any field that the owning tile's version predates. Serialize writes the
 * same fields in the same order under the same version checks. Both methods take the version from
 * the parent OmsiMapTile, so a spline must be handled with its tile as parent for the lines to
 * line up.
 */
using System;
using System.IO;
using System.Numerics;

namespace O3DParse.Ini
{
	public class OmsiSplineSerializer : IOmsiIniCommandCustomSerializer
	{
		/// <summary>
		/// Throws unless the parent is an OmsiMapTile, because the tile's version decides which
		/// lines exist. Target is replaced only at the end, after every value has been read.
		/// </summary>
		public void Deserialize(ref object? target, Type targetType, string command, IniFileReader reader, ref int lineNumber, object? parent)
		{
			if (parent is not OmsiMapTile)
			{
				throw new OmsiIniSerializationException("OmsiSplineSerializer expected the [spline_*] command to belong to an OmsiMapTile!");
			}

			GenericSplineCommand spline;
			bool specifiedUseDeltaHeight = false;
			// Only [spline_h] sets useDeltaHeight, which adds a deltaHeight line between gradEnd
			// and cantStart. Any other target type throws.
			if (targetType == typeof(SplineCommand))
			{
				spline = new SplineCommand();
			}
			else if (targetType == typeof(SplineHCommand))
			{
				spline = new SplineHCommand();
				specifiedUseDeltaHeight = true;
			}
			else if (targetType == typeof(SplineAbschnittCommand))
			{
				spline = new SplineAbschnittCommand();
			}
			else
			{
				throw new OmsiIniSerializationException();
			}

			spline.useDeltaHeight = specifiedUseDeltaHeight;

			// A tile without a version block counts as version 99, so every version-gated field is
			// read. For example, a version-8 tile skips complexity, nextIDCode, skewStart, skewEnd
			// and startZ, but it still reads cantStart, cantEnd and mirror.
			int fileVersion = 99;
			if (parent is OmsiMapTile omsiMapTile)
			{
				fileVersion = omsiMapTile.version?.version ?? fileVersion;
			}

			if (fileVersion >= 9)
			{
				spline.complexity = IOmsiIniCommandCustomSerializer.ReadByte(reader, ref lineNumber);
			}
			spline.path = IOmsiIniCommandCustomSerializer.ReadString(reader, ref lineNumber);
			spline.idCode = IOmsiIniCommandCustomSerializer.ReadInt(reader, ref lineNumber);
			spline.prevIDCode = IOmsiIniCommandCustomSerializer.ReadInt(reader, ref lineNumber);
			if (fileVersion >= 11)
			{
				spline.nextIDCode = IOmsiIniCommandCustomSerializer.ReadInt(reader, ref lineNumber);
			}

			// C# evaluates arguments left to right, so the three lines are taken as X, Y and Z in
			// that order.
			spline.pos = new Vector3(
				IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber),
				IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber),
				IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber)
			);
			spline.heading = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			spline.length = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			spline.radius = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			spline.gradStart = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			spline.gradEnd = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			if (spline.useDeltaHeight)
			{
				spline.deltaHeight = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			}
			if (fileVersion >= 5)
			{
				spline.cantStart = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
				spline.cantEnd = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			}
			if (fileVersion >= 14)
			{
				spline.skewStart = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
				spline.skewEnd = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			}
			if (fileVersion >= 11)
			{
				spline.startZ = IOmsiIniCommandCustomSerializer.ReadFloat(reader, ref lineNumber);
			}
			if (fileVersion >= 7)
			{
				// Passes the same token that Serialize writes when mirror is true.
				spline.mirror = IOmsiIniCommandCustomSerializer.ReadBool("mirror", reader, ref lineNumber);
			}

			target = spline;
		}

		/// <summary>
		/// Writes the header, then the fields in exactly the order Deserialize reads them, under
		/// the same version checks. Any change to one method's order or gates must be made in the
		/// other as well.
		/// </summary>
		public void Serialize(object obj, Type objType, string commandName, TextWriter writer, object? parent)
		{
			int fileVersion = 99;
			if (parent is OmsiMapTile omsiMapTile)
			{
				fileVersion = omsiMapTile.version?.version ?? fileVersion;
			}

			// Any object that is not a GenericSplineCommand throws before the header is written.
			GenericSplineCommand? spline = obj as GenericSplineCommand;
			if (spline is null)
			{
				throw new OmsiIniSerializationException("Expected obj to be a GenericSplineCommand");
			}

			// The header follows useDeltaHeight rather than the runtime type, since that flag also
			// decides whether deltaHeight is written; section entries keep their own header.
			if (spline.useDeltaHeight)
			{
				writer.WriteLine("[spline_h]");
			}
			else if (spline is SplineAbschnittCommand)
			{
				writer.WriteLine("[splineAbschnitt]");
			}
			else
			{
				writer.WriteLine("[spline]");
			}

			if (fileVersion >= 9)
			{
				writer.WriteLine((int)spline.complexity);
			}
			writer.WriteLine(spline.path);
			writer.WriteLine(spline.idCode);
			writer.WriteLine(spline.prevIDCode);
			if (fileVersion >= 11)
			{
				writer.WriteLine(spline.nextIDCode);
			}

			writer.WriteLine(spline.pos.X);
			writer.WriteLine(spline.pos.Y);
			writer.WriteLine(spline.pos.Z);
			writer.WriteLine(spline.heading);
			writer.WriteLine(spline.length);
			writer.WriteLine(spline.radius);
			writer.WriteLine(spline.gradStart);
			writer.WriteLine(spline.gradEnd);
			if (spline.useDeltaHeight)
			{
				writer.WriteLine(spline.deltaHeight);
			}
			if (fileVersion >= 5)
			{
				writer.WriteLine(spline.cantStart);
				writer.WriteLine(spline.cantEnd);
			}
			if (fileVersion >= 14)
			{
				writer.WriteLine(spline.skewStart);
				writer.WriteLine(spline.skewEnd);
			}
			if (fileVersion >= 11)
			{
				writer.WriteLine(spline.startZ);
			}
			if (fileVersion >= 7)
			{
				// Writes "mirror" for true and "false" for false.
				writer.WriteLine(spline.mirror ? "mirror" : "false");
			}
		}
	}

	/// <summary>
	/// Abstract base registered under __spline. The derived-command attributes list the three
	/// concrete commands, and OmsiSplineSerializer does all of their reading and writing.
	/// </summary>
	[OmsiIniCommand("__spline")]
	[OmsiIniCommandSerializer<OmsiSplineSerializer>]
	[OmsiIniDerivedCommand<SplineCommand>]
	[OmsiIniDerivedCommand<SplineHCommand>]
	[OmsiIniDerivedCommand<SplineAbschnittCommand>]
	public abstract class GenericSplineCommand
	{
		/// <summary>
		/// Old property. Ignored by OMSI, but included for backwards compatibility and its nice name.
		/// </summary>
		public byte complexity;
		/// <summary>
		/// Relative path to the file.
		/// </summary>
		public string? path;
		public int idCode;
		public int prevIDCode;
		/// <summary>
		/// Stays 0 after reading a tile older than version 11, and is not written for such tiles.
		/// startZ follows the same rule.
		/// </summary>
		public int nextIDCode;
		public Vector3 pos;
		public float heading;
		/// <summary>
		/// First number after the heading in the spline command.
		/// </summary>
		public float length;
		public float radius;
		public float gradStart, gradEnd;
		/// <summary>
		/// Whether this command is the `[spline_h]` command, which includes the `deltaHeight` property.
		/// </summary>
		public bool useDeltaHeight;
		/// <summary>
		/// Last number after the gradient on [spline_h] commands. Ignored on other commands.
		/// </summary>
		public float deltaHeight;
		/// <summary>
		/// First number after the gradient on [spline] commands.
		/// </summary>
		public float cantStart;
		public float cantEnd;
		/// <summary>
		/// Read and written only for tile version 14 or later, as is skewStart.
		/// </summary>
		public float skewStart;
		public float skewEnd;
		public float startZ;
		public bool mirror;
		/// <summary>
		/// Not read or written by OmsiSplineSerializer.
		/// </summary>
		public SplineTerrainAlign2Command? splineTerrainAlign;
		[OmsiIniComments(false)]
		public string? comments;
	}

	/// <summary>
	/// The header Serialize writes comes from useDeltaHeight, so clearing that flag on a
	/// SplineHCommand writes it as [spline] without deltaHeight.
	/// </summary>
	[OmsiIniCommand("spline_h")]
	public class SplineHCommand : GenericSplineCommand { }

	[OmsiIniCommand("spline")]
	public class SplineCommand : GenericSplineCommand { }

	/// <summary>
	/// Written as [splineAbschnitt] unless useDeltaHeight is set.
	/// </summary>
	[OmsiIniCommand("splineAbschnitt")]
	public class SplineAbschnittCommand : GenericSplineCommand { }
}
