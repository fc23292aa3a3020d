using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TortaTra.Core;
using UnityEngine;

namespace TortaTra.Drawers
{
	/// <summary>Reads the model a drawer is built from.</summary>
	/// <remarks>
	/// <para>Opens the binary FBX container directly, takes the vertices where the file
	/// put them, and builds the <see cref="UnityEngine.Mesh"/> itself.</para>
	/// </remarks>
	internal static class FbxReader
	{
		private const string Magic = "Kaydara FBX Binary  ";
		// Moves the panel clear of the body's faces so the two do not share a plane.
		private const float PanelLift = 0.012f;

		/// <summary>Loads a model's mesh and says how it was turned and fitted.</summary>
		/// <remarks>
		/// <paramref name="fit"/> carries that decision on - offset then scale - so a
		/// second model can be set down in the same place.
		/// </remarks>
		public static Result Load(string path, float targetWidth,
			Front front = Front.Read, Fit fit = null)
		{
			// Any parse or build failure is logged and turned into a null result, so callers only
			// need to check for null.
			try
			{
				// A null from Packed.Bytes returns null quietly, with no warning logged.
				byte[] data = Packed.Bytes(path);
				if (data == null) return null;
				if (!Verify(data))
				{
					Log.Warning("Not a binary FBX: " + path);
					return null;
				}
				Node root = Parse(data);
				List<Part> parts = new List<Part>();
				Collect(root, parts);
				if (parts.Count == 0)
				{
					Log.Warning("No mesh found in " + path);
					return null;
				}
				// The scene's own account of which way is up, where it gave one.
				Axes axes = ReadAxes(root);
				Log.Info("  FBX holds the scene " + (axes.Up == 1 ? "Y up"
					: axes.Up == 0 ? "X up" : "Z up") +
					(axes.UpSign < 0 ? " (inverted)" : string.Empty) +
					(axes.Stated ? string.Empty : ", not stated - read as Z up"));
				// A fit, when given, overrides both the target width and the computed centring.
				Result result = Build(parts, targetWidth, front, axes, fit);
				if (result != null)
				{
					// The first image file the model names.
					result.TextureName = FindTexture(root);
					// And the pictures inside it, where there are any.
					CollectSkins(root, result.Skins);
					for (int i = 0; i < result.Skins.Count; i++)
					{
						Skin skin = result.Skins[i];
						Log.Info("  FBX material " + i + ": colour " + (skin.Colour != null
							? (skin.Colour.Length / 1024) + " KB" : "none")
							+ ", normal " + (skin.Normal != null
								? (skin.Normal.Length / 1024) + " KB" : "none")
							+ ", emission " + (skin.Emission != null
								? (skin.Emission.Length / 1024) + " KB" : "none"));
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				Log.Warning("Could not read " + path + ": " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Builds a model made of a single mesh object the way Unity's own FBX
		/// importer would place it.
		/// </summary>
		public static Result LoadAsUnity(string path)
		{
			try
			{
				byte[] data = Packed.Bytes(path);
				if (data == null) return null;
				if (!Verify(data))
				{
					Log.Warning("Not a binary FBX: " + path);
					return null;
				}
				Node root = Parse(data);
				List<Part> parts = new List<Part>();
				Collect(root, parts);
				List<Node> models = new List<Node>();
				CollectNodes(root, "Model", models);
				models.RemoveAll(model => model.Properties.Count < 3 ||
					(model.Properties[2] as string)?.Split(Terminator)[0] != "Mesh");
				if (parts.Count != 1 || models.Count != 1)
				{
					Log.Warning("Expected one mesh object in " + path + ", found "
						+ parts.Count + " meshes and " + models.Count + " mesh objects.");
					return null;
				}
				Axes axes = ReadAxes(root);
				// UnitScaleFactor is centimetres per file unit, so dividing by 100 gives metres: 1
				// becomes 0.01 and 100 becomes 1. A missing value falls back to 1, which gives
				// 0.01.
				float unitScale = (float)(Setting(root, "UnitScaleFactor", 1d) / 100d);
				// The model node's own placement, read from the file.
				UnityEngine.Vector3 translation = Triple(models[0], "Lcl Translation", 0f);
				UnityEngine.Vector3 rotation = Triple(models[0], "Lcl Rotation", 0f);
				UnityEngine.Vector3 scaling = Triple(models[0], "Lcl Scaling", 1f);
				// With column vectors, Z·Y·X applies the X turn first, then Y, then Z.
				UnityEngine.Matrix4x4 spin =
					Turned(2, rotation.z) * Turned(1, rotation.y) * Turned(0, rotation.x);
				UnityEngine.Matrix4x4 geometric =
					UnityEngine.Matrix4x4.TRS(translation, UnityEngine.Quaternion.identity,
						UnityEngine.Vector3.one) * spin * UnityEngine.Matrix4x4.Scale(scaling);
				// The inverse transpose keeps normals perpendicular to their faces when Lcl
				// Scaling is not uniform.
				UnityEngine.Matrix4x4 normalTransform = geometric.inverse.transpose;
				Part only = parts[0];
				List<UnityEngine.Vector3> positions =
					new List<UnityEngine.Vector3>(only.PolygonIndices.Length);
				List<UnityEngine.Vector3> normals =
					new List<UnityEngine.Vector3>(only.PolygonIndices.Length);
				List<UnityEngine.Color> colors = only.Colors != null
					? new List<UnityEngine.Color>(only.PolygonIndices.Length) : null;
				List<int> triangles = new List<int>(only.PolygonIndices.Length * 2);
				List<int> corners = new List<int>(8);
				bool hasNormals = only.Normals != null;
				for (int index = 0; index < only.PolygonIndices.Length; index++)
				{
					int corner = only.PolygonIndices[index];
					bool last = corner < 0;
					// A negative index marks the last corner of a polygon. The complement restores
					// it, e.g. -3 becomes 2.
					if (last) corner = ~corner;
					UnityEngine.Vector3 point = geometric.MultiplyPoint3x4(Raw(only.Vertices, corner));
					positions.Add(Mirrored(Convert(point, axes)) * unitScale);
					if (hasNormals)
					{
						// ByVertex normals are indexed by control point; otherwise they are
						// indexed by polygon-vertex position.
						int record = only.NormalsByVertex ? corner : index;
						if (only.NormalIndices != null)
							record = record < only.NormalIndices.Length ? only.NormalIndices[record] : -1;
						// One unreadable normal drops all of the file's normals for this mesh, and
						// they are recalculated instead. A partial list is never set.
						if (record < 0 || record * 3 + 2 >= only.Normals.Length) hasNormals = false;
						else normals.Add(Mirrored(Convert(
							normalTransform.MultiplyVector(Raw(only.Normals, record)), axes)).normalized);
					}
					if (colors != null)
					{
						int record = only.ColorsByVertex ? corner : index;
						if (only.ColorIndices != null)
							record = record < only.ColorIndices.Length ? only.ColorIndices[record] : -1;
						// Colours behave the same way: one bad record discards every colour, so
						// the counts never mismatch.
						if (record < 0 || record * 4 + 3 >= only.Colors.Length) colors = null;
						else colors.Add(new UnityEngine.Color(
							(float)only.Colors[record * 4], (float)only.Colors[record * 4 + 1],
							(float)only.Colors[record * 4 + 2], (float)only.Colors[record * 4 + 3]));
					}
					corners.Add(positions.Count - 1);
					// A polygon ends where its index is negated, and polygons of more than
					// three corners are cut from their first corner.
					if (last)
					{
						for (int rim = 1; rim + 1 < corners.Count; rim++)
						{ triangles.Add(corners[0]); triangles.Add(corners[rim + 1]); triangles.Add(corners[rim]); }
						corners.Clear();
					}
				}
				Mesh mesh = new Mesh { name = "BV_UnityMesh" };
				// Past 65535 vertices the default 16-bit index format cannot address them all.
				if (positions.Count > UInt16.MaxValue) mesh.indexFormat =
					UnityEngine.Rendering.IndexFormat.UInt32;
				mesh.SetVertices(positions);
				// FileUvs yields one UV per polygon vertex in file order, which matches positions
				// because there is exactly one part.
				mesh.SetUVs(0, FileUvs(parts, positions.Count));
				mesh.SetTriangles(triangles, 0);
				if (colors != null && colors.Count == positions.Count) mesh.SetColors(colors);
				if (hasNormals) mesh.SetNormals(normals);
				else mesh.RecalculateNormals();
				mesh.RecalculateTangents();
				mesh.RecalculateBounds();
				Result result = new Result { Mesh = mesh, Fitted = new Fit { Scale = unitScale } };
				result.TextureName = FindTexture(root);
				CollectSkins(root, result.Skins);
				Log.Info("  FBX read as Unity places it: " + mesh.bounds.size.ToString("0.000")
					+ " m, " + (hasNormals ? "own normals" : "normals recalculated") + ".");
				return result;
			}
			catch (Exception ex)
			{
				Log.Warning("Could not read " + path + ": " + ex.Message);
				return null;
			}
		}

		/// <summary>One point from the source buffer the scanner reads from.</summary>
		private static UnityEngine.Vector3 Raw(double[] source, int index) =>
			new UnityEngine.Vector3((float)source[index * 3],
				(float)source[index * 3 + 1], (float)source[index * 3 + 2]);

		/// <summary>Stands a placed point upright the way the scene's up axis says.</summary>
		private static UnityEngine.Vector3 Convert(UnityEngine.Vector3 point, Axes axes)
		{
			// Anything but Y up is read as Z up and stood upright; Y up needs nothing.
			if (axes.Up != 1)
				return new UnityEngine.Vector3(point.x,
					axes.UpSign < 0 ? -point.z : point.z, -point.y);
			return new UnityEngine.Vector3(point.x,
				axes.UpSign < 0 ? -point.y : point.y, point.z);
		}

		/// <summary>FBX is right-handed and Unity is left-handed, so the finished point
		/// is flipped across X.</summary>
		private static UnityEngine.Vector3 Mirrored(UnityEngine.Vector3 point) =>
			new UnityEngine.Vector3(-point.x, point.y, point.z);

		/// <summary>An Autodesk-convention rotation: about one axis, in that axis's right-handed sense.</summary>
		private static UnityEngine.Matrix4x4 Turned(int axis, float degrees)
		{
			float radians = degrees * Mathf.Deg2Rad;
			float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
			UnityEngine.Matrix4x4 matrix = UnityEngine.Matrix4x4.identity;
			// The two axes after this one in X, Y, Z order, taken cyclically: axis 0 turns Y and
			// Z, axis 1 turns Z and X.
			int one = (axis + 1) % 3, two = (axis + 2) % 3;
			matrix[one, one] = cos; matrix[one, two] = -sin;
			matrix[two, one] = sin; matrix[two, two] = cos;
			return matrix;
		}

		private static double Setting(Node root, string name, double fallback)
		{
			List<Node> properties = new List<Node>();
			CollectNodes(root, "P", properties);
			foreach (Node property in properties)
				if (FirstString(property) == name)
					for (int i = property.Properties.Count - 1; i >= 0; i--)
						if (property.Properties[i] is double value) return value;
			return fallback;
		}

		/// <summary>A model's three local values, read from the last three numbers of the named property.</summary>
		private static UnityEngine.Vector3 Triple(Node model, string name, float fallback)
		{
			List<Node> properties = new List<Node>();
			CollectNodes(model, "P", properties);
			foreach (Node property in properties)
			{
				// The value is taken from the last three properties, because the leading ones are
				// names and type strings.
				if (FirstString(property) != name || property.Properties.Count < 3) continue;
				int last = property.Properties.Count;
				if (property.Properties[last - 3] is double x &&
					property.Properties[last - 2] is double y &&
					property.Properties[last - 1] is double z)
					return new UnityEngine.Vector3((float)x, (float)y, (float)z);
			}
			return new UnityEngine.Vector3(fallback, fallback, fallback);
		}

		/// <summary>Pairs every picture in a model with the part of the body it goes on.</summary>
		/// <remarks>A texture's name tells what its slot is for, so the images arrive
		/// already sorted into kinds rather than by position.</remarks>
		private static void CollectSkins(Node root, List<Skin> skins)
		{
			Dictionary<string, byte[]> images =
				new Dictionary<string, byte[]>();
			CollectImages(root, images);
			List<Node> textures = new List<Node>();
			CollectNodes(root, "Texture", textures);
			foreach (Node texture in textures)
			{
				string slot = FirstString(texture) ?? string.Empty;
				string file = BaseName(ChildString(texture, "RelativeFilename") ?? ChildString(texture, "FileName"));
				// A texture whose file is not embedded is skipped.
				if (file == null || !images.TryGetValue(file, out byte[] content)) continue;
				// Normal maps attach to the latest colour map. A normal map seen before any colour
				// map is dropped.
				bool normal = slot.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0;
				if (slot.IndexOf("emiss", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					// Emission goes with the material read last.
					if (skins.Count > 0) skins[skins.Count - 1].Emission = content;
				}
				else if (normal && skins.Count > 0)
					skins[skins.Count - 1].Normal = content;
				else if (!normal)
					skins.Add(new Skin { Colour = content });
			}
		}

		/// <summary>Which way the scene says is up, and how. Missing from a file is the usual case - most exporters leave both as defaults.</summary>
		private static Axes ReadAxes(Node root)
		{
			Axes axes = new Axes();
			List<Node> properties = new List<Node>();
			CollectNodes(root, "P", properties);
			foreach (Node property in properties)
				switch (FirstString(property))
				{
					// Only UpAxis marks the axes as stated. A sign given alone still changes
					// UpSign.
					case "UpAxis": axes.Up = Whole(property, axes.Up); axes.Stated = true; break;
					case "UpAxisSign": axes.UpSign = Whole(property, axes.UpSign); break;
				}
			return axes;
		}

		private static int Whole(Node node, int fallback)
		{
			// The last numeric property is used, since P nodes put their value after the name and
			// type strings.
			for (int i = node.Properties.Count - 1; i >= 0; i--)
			{
				object value = node.Properties[i];
				if (value is int n) return n;
				if (value is long l) return (int)l;
				if (value is double d) return (int)d;
			}
			return fallback;
		}

		/// <summary>Embedded pictures, keyed by file name - the same name the texture node asks for.</summary>
		private static void CollectImages(Node node, Dictionary<string, byte[]> images)
		{
			if (node.Name == "Video")
			{
				string file = BaseName(ChildString(node, "RelativeFilename") ?? ChildString(node, "FileName"));
				byte[] content = ChildBytes(node, "Content");
				// The first Video for a given file name is kept; later ones with the same name are
				// ignored.
				if (file != null && content != null && !images.ContainsKey(file))
					images[file] = content;
			}
			foreach (Node child in node.Children) CollectImages(child, images);
		}

		private static void CollectNodes(Node node, string name, List<Node> found)
		{
			if (node.Name == name) found.Add(node);
			foreach (Node child in node.Children) CollectNodes(child, name, found);
		}

		private static string FirstString(Node node)
		{
			foreach (object property in node.Properties)
				if (property is string text && text.Length > 0)
					return text.Split(Terminator)[0];
			return null;
		}

		private static string ChildString(Node node, string name)
		{
			foreach (Node child in node.Children)
				if (child.Name == name) return FirstString(child);
			return null;
		}

		/// <summary>The payload of a node made of raw bytes; only payloads over 64 bytes count.</summary>
		private static byte[] ChildBytes(Node node, string name)
		{
			foreach (Node child in node.Children)
				if (child.Name == name)
					foreach (object property in child.Properties)
						if (property is byte[] bytes && bytes.Length > 64)
							return bytes;
			return null;
		}

		private static string BaseName(string path)
		{
			if (string.IsNullOrEmpty(path)) return null;
			int slash = path.LastIndexOfAny(Separators);
			string name = slash >= 0 ? path.Substring(slash + 1) : path;
			return name.Length > 0 ? name : null;
		}

		/// <summary>The first image file name the model mentions.</summary>
		private static string FindTexture(Node root)
		{
			string found = null;
			Search(root, ref found);
			return found;
		}

		private static void Search(Node node, ref string found)
		{
			// The search stops at the first hit, so the texture found is the first in tree order.
			if (found != null) return;
			if (node.Name == "RelativeFilename" || node.Name == "FileName")
				foreach (object property in node.Properties)
					if (property is string text && text.Length > 0)
					{
						int slash = text.LastIndexOfAny(Separators);
						string name = slash >= 0 ? text.Substring(slash + 1) : text;
						name = name.Split(Terminator)[0];
						if (name.Length > 0) { found = name; return; }
					}
			foreach (Node child in node.Children) Search(child, ref found);
		}

		private static bool Verify(byte[] data)
		{
			// 27 bytes is the magic, the 3 bytes after it and the version. A shorter file cannot
			// hold even an empty node list.
			if (data.Length < 27) return false;
			for (int i = 0; i < Magic.Length; i++)
				if (data[i] != Magic[i]) return false;
			return true;
		}

		/// <summary>The node tree. From version 7500 on, node headers use 64-bit fields.</summary>
		private static Node Parse(byte[] data)
		{
			// The version follows the 20-byte magic string and 3 more bytes, so it sits at 23. The
			// first node starts at 27, after its 4 bytes.
			uint version = BitConverter.ToUInt32(data, 23);
			bool wide = version >= 7500;
			Node root = new Node { Name = "root" };
			ReadChildren(data, 27, data.Length, wide, root);
			return root;
		}

		private static void ReadChildren(byte[] data, int position, int end, bool wide, Node parent)
		{
			while (position < end)
			{
				long endOffset, count;
				if (wide)
				{
					endOffset = BitConverter.ToInt64(data, position);
					count = BitConverter.ToInt64(data, position + 8);
					// Wide headers are three 8-byte fields: end offset, property count and
					// property-list length. The length is not used, so 24 bytes are skipped.
					position += 24;
				}
				else
				{
					endOffset = BitConverter.ToUInt32(data, position);
					count = BitConverter.ToUInt32(data, position + 4);
					// Narrow headers are the same three fields at 4 bytes each, 12 in all.
					position += 12;
				}
				int nameLength = data[position];
				position += 1;
				// A header whose end offset is zero is the null record that closes a child list;
				// its bytes are consumed before the check, so the caller's position already sits
				// past it.
				if (endOffset == 0) return;
				Node node = new Node { Name = Encoding.ASCII.GetString(data, position, nameLength) };
				position += nameLength;
				for (long i = 0; i < count; i++)
					node.Properties.Add(ReadProperty(data, ref position));
				if (position < endOffset)
					ReadChildren(data, position, (int)endOffset, wide, node);
				parent.Children.Add(node);
				// Jumping to the stated end offset skips any child bytes not parsed here,
				// including the null record.
				position = (int)endOffset;
			}
		}

		private static object ReadProperty(byte[] data, ref int position)
		{
			char type = (char)data[position++];
			switch (type)
			{
				// Widened to int so Whole and other `is int` tests match 16-bit values as well.
				case 'Y': { short v = BitConverter.ToInt16(data, position); position += 2; return (int)v; }
				case 'C': { bool v = data[position] != 0; position += 1; return v; }
				case 'I': { int v = BitConverter.ToInt32(data, position); position += 4; return v; }
				// Floats come back as double, so callers only ever test for double.
				case 'F': { float v = BitConverter.ToSingle(data, position); position += 4; return (double)v; }
				case 'D': { double v = BitConverter.ToDouble(data, position); position += 8; return v; }
				case 'L': { long v = BitConverter.ToInt64(data, position); position += 8; return v; }
				case 'S':
				{
					int length = BitConverter.ToInt32(data, position); position += 4;
					string text = Encoding.UTF8.GetString(data, position, length);
					position += length;
					return text;
				}
				case 'R':
				{
					int length = BitConverter.ToInt32(data, position); position += 4;
					byte[] raw = new byte[length];
					Buffer.BlockCopy(data, position, raw, 0, length);
					position += length;
					return raw;
				}
				case 'f': return ReadArray(data, ref position, 4, false);
				case 'd': return ReadArray(data, ref position, 8, true);
				case 'i': return ReadIntArray(data, ref position, 4);
				case 'l': return ReadIntArray(data, ref position, 8);
				// Boolean arrays come back as ints of 0 or 1, one per byte.
				case 'b': return ReadIntArray(data, ref position, 1);
				default:
					// An unknown type means the stream is already misaligned; stopping here is the only honest option.
					throw new InvalidDataException("Unknown FBX property type '" + type + "'");
			}
		}

		/// <summary>Array properties are raw by default, or zlib-deflated when the exporter asks.</summary>
		private static byte[] RawArray(byte[] data, ref int position, int elementSize, out int count)
		{
			count = BitConverter.ToInt32(data, position);
			int encoding = BitConverter.ToInt32(data, position + 4);
			int length = BitConverter.ToInt32(data, position + 8);
			position += 12;
			byte[] raw = new byte[length];
			Buffer.BlockCopy(data, position, raw, 0, length);
			position += length;
			// Encoding 0 is stored as is. Only 1 is inflated, and any other value is also returned
			// raw.
			if (encoding != 1) return raw;
			// Deflated with a two-byte zlib header the .NET stream does not want.
			using (MemoryStream source = new MemoryStream(raw, 2, raw.Length - 2))
			using (System.IO.Compression.DeflateStream inflate =
				new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress))
			using (MemoryStream output = new MemoryStream(count * elementSize))
			{
				byte[] chunk = new byte[8192];
				int read;
				while ((read = inflate.Read(chunk, 0, chunk.Length)) > 0) output.Write(chunk, 0, read);
				return output.ToArray();
			}
		}

		private static double[] ReadArray(byte[] data, ref int position, int elementSize, bool doubles)
		{
			byte[] raw = RawArray(data, ref position, elementSize, out int count);
			double[] values = new double[count];
			for (int i = 0; i < count; i++)
				values[i] = doubles ? BitConverter.ToDouble(raw, i * 8) : BitConverter.ToSingle(raw, i * 4);
			return values;
		}

		private static int[] ReadIntArray(byte[] data, ref int position, int elementSize)
		{
			byte[] raw = RawArray(data, ref position, elementSize, out int count);
			int[] values = new int[count];
			for (int i = 0; i < count; i++)
				values[i] = elementSize == 8 ? (int)BitConverter.ToInt64(raw, i * 8)
					: elementSize == 4 ? BitConverter.ToInt32(raw, i * 4) : raw[i];
			return values;
		}

		private static void Collect(Node node, List<Part> parts)
		{
			if (node.Name == "Geometry")
			{
				Part part = ReadGeometry(node);
				if (part != null) parts.Add(part);
			}
			foreach (Node child in node.Children) Collect(child, parts);
		}

		private static Part ReadGeometry(Node geometry)
		{
			Part part = new Part();
			foreach (Node child in geometry.Children)
			{
				switch (child.Name)
				{
					case "Vertices":
						part.Vertices = child.Properties.Count > 0 ? child.Properties[0] as double[] : null;
						break;
					case "PolygonVertexIndex":
						part.PolygonIndices = child.Properties.Count > 0 ? child.Properties[0] as int[] : null;
						break;
					case "LayerElementNormal":
						foreach (Node layer in child.Children)
						{
							if (layer.Name == "Normals" && layer.Properties.Count > 0)
								part.Normals = layer.Properties[0] as double[];
							else if (layer.Name == "NormalsIndex" && layer.Properties.Count > 0)
								part.NormalIndices = layer.Properties[0] as int[];
							else if (layer.Name == "MappingInformationType")
								part.NormalsByVertex = (FirstString(layer)?.StartsWith("ByVert")) == true;
						}
						break;
					case "LayerElementColor":
					{
						// Only the first colour layer is read; later layers are skipped whole.
						if (part.Colors != null) break;
						foreach (Node layer in child.Children)
						{
							if (layer.Name == "Colors" && layer.Properties.Count > 0)
								part.Colors = layer.Properties[0] as double[];
							else if (layer.Name == "ColorIndex" && layer.Properties.Count > 0)
								part.ColorIndices = layer.Properties[0] as int[];
							else if (layer.Name == "MappingInformationType")
								part.ColorsByVertex = (FirstString(layer)?.StartsWith("ByVert")) == true;
						}
						break;
					}
					case "LayerElementUV":
						foreach (Node layer in child.Children)
						{
							if (layer.Name == "UV" && layer.Properties.Count > 0)
								part.Uvs = layer.Properties[0] as double[];
							else if (layer.Name == "UVIndex" && layer.Properties.Count > 0)
								part.UvIndices = layer.Properties[0] as int[];
						}
						break;
				}
			}
			// A geometry without both vertices and polygon indices is dropped rather than built
			// empty.
			return part.Vertices != null && part.PolygonIndices != null ? part : null;
		}

		/// <summary>Scales, orients and centres.</summary>
		private static Result Build(List<Part> parts, float targetWidth, Front front, Axes axes, Fit fit)
		{
			// Parts are concatenated because the drawer need not arrive as one object,
			// and each part becomes its own submesh - so the body and its panel can
			// wear different faces.
			List<Vector3> vertices = new List<Vector3>(256);
			List<List<int>> submeshSets = new List<List<int>>(parts.Count);
			List<int> firstVertex = new List<int>(parts.Count);
			for (int s = 0; s < parts.Count; s++)
			{
				Part part = parts[s];
				List<int> polygons = new List<int>(part.PolygonIndices.Length * 3);
				List<int> corners = new List<int>(8);
				firstVertex.Add(vertices.Count);
				for (int i = 0; i < part.PolygonIndices.Length; i++)
				{
					int index = part.PolygonIndices[i];
					bool endsPolygon = index < 0;
					if (index < 0) index = ~index;
					// There is one vertex per polygon corner, not per control point, so per-corner
					// UVs from FileUvs line up index for index.
					vertices.Add(Convert(part.Vertices, index, axes));
					corners.Add(vertices.Count - 1);
					if (endsPolygon)
					{
						// Each polygon is fanned from its first corner: a quad of corners 0,1,2,3
						// gives the triangles 0,1,2 and 0,2,3.
						for (int corner = 1; corner + 1 < corners.Count; corner++)
						{
							polygons.Add(corners[0]);
							polygons.Add(corners[corner]);
							polygons.Add(corners[corner + 1]);
						}
						corners.Clear();
					}
				}
				submeshSets.Add(polygons);
			}
			// With a panel as second part, the drawer's facing is read from where the
			// panel sits; otherwise the declared front is applied.
			if (parts.Count > 1) Face(vertices, firstVertex[1], parts.Count > 2 ? firstVertex[2] : vertices.Count);
			else Turn(vertices, front);
			float width = Extent(vertices, 0, vertices.Count).size.x;
			float scale = 1f;
			// A given fit reuses the earlier scale exactly, so a second model matches the first
			// regardless of its own width.
			if (fit != null) scale = fit.Scale;
			else if (targetWidth > 0f && width > 0.0001f) scale = targetWidth / width;
			if (!Mathf.Approximately(scale, 1f))
				for (int i = 0; i < vertices.Count; i++) vertices[i] *= scale;
			// Sit on the ground and centre across X/Z: the drawer's footprint is its width by its depth.
			Bounds extent = Extent(vertices, 0, vertices.Count);
			// E.g. bounds centred at (1, 3, 0) with a minimum Y of 2 give (-1, -2, 0): centred on
			// X and Z, with the bottom at Y 0.
			Vector3 offset = fit != null ? fit.Offset : new Vector3(-extent.center.x, -extent.min.y, -extent.center.z);
			if (offset.sqrMagnitude > 0.000001f)
			{
				for (int i = 0; i < vertices.Count; i++) vertices[i] += offset;
				Log.Debug("  FBX pivot moved by " + offset.ToString("0.000") +
					" so the model rests on the ground");
			}
			Bounds panelBounds = new Bounds();
			bool hasPanel = false;
			if (parts.Count > 1)
			{
				// Lift the panel before measuring it, so its bounds include the lift.
				int from = firstVertex[1], to = parts.Count > 2 ? firstVertex[2] : vertices.Count;
				// The lift is along +Z after turning, which moves the panel toward the forward
				// side.
				for (int i = from; i < to; i++) vertices[i] += new Vector3(0f, 0f, PanelLift);
				panelBounds = Extent(vertices, from, to);
				hasPanel = to > from;
				Log.Debug("  FBX panel lifted " + PanelLift.ToString("0.000") + " m clear of the body");
			}
			// UVs come from the file's own texture layer, per polygon vertex - mirroring
			// or otherwise remapping the model in the offsets above must never also
			// remap its texture.
			List<Vector2> uvs = FileUvs(parts, vertices.Count);

			Mesh mesh = new Mesh { name = "EW_DrawerMesh" };
			// Past 65535 vertices the default 16-bit index format cannot address them all.
			if (vertices.Count > UInt16.MaxValue) mesh.indexFormat =
				UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.SetVertices(vertices);
			mesh.SetUVs(0, uvs);
			// One submesh per part, in file order, so material slots follow the part order.
			mesh.subMeshCount = submeshSets.Count;
			for (int s = 0; s < submeshSets.Count; s++) mesh.SetTriangles(submeshSets[s], s);
			mesh.RecalculateNormals();
			mesh.RecalculateTangents();
			mesh.RecalculateBounds();

			return new Result
			{
				Mesh = mesh,
				PanelBounds = panelBounds,
				HasPanel = hasPanel,
				Fitted = new Fit { Scale = scale, Offset = offset },
			};
		}

		/// <summary>Re-spreads UVs over a mesh's own submesh triangles by projecting each one onto its 2D extent, preserving the mesh's original winding and topology.</summary>
		public static void Reproject(Mesh mesh, float tiles)
		{
			if (mesh == null) return;
			var verts = new List<Vector3>(mesh.vertexCount);
			mesh.GetVertices(verts);
			var subTris = new List<List<int>>(mesh.subMeshCount);
			for (int s = 0; s < mesh.subMeshCount; s++)
			{
				var tris = new List<int>();
				mesh.GetTriangles(tris, s);
				subTris.Add(tris);
			}
			mesh.SetUVs(0, PlanarUvs(verts, subTris, tiles));
		}

		/// <summary>Orients a model to face forward given its declared front.</summary>
		private static void Turn(List<Vector3> vertices, Front front)
		{
			Func<Vector3, Vector3> turn;
			switch (front)
			{
				case Front.Read:
				default:
					return;
				case Front.Up: turn = v => new Vector3(v.x, -v.z, v.y); break;
				case Front.Down: turn = v => new Vector3(v.x, v.z, -v.y); break;
				case Front.Right: turn = v => new Vector3(-v.z, v.y, v.x); break;
				case Front.Left: turn = v => new Vector3(v.z, v.y, -v.x); break;
				case Front.Backward: turn = v => new Vector3(-v.x, v.y, -v.z); break;
			}
			for (int i = 0; i < vertices.Count; i++) vertices[i] = turn(vertices[i]);
			Log.Debug("  FBX front told as " + front + "; turned to face forward.");
		}

		private static void Face(List<Vector3> vertices, int from, int to)
		{
			// Where the panel sits relative to the body tells which way the drawer faces.
			if (to <= from) return;
			Bounds body = Extent(vertices, 0, vertices.Count), panel = Extent(vertices, from, to);
			Vector3 offset = panel.center - body.center;
			// Dividing by the body size compares sides in proportion, so a long, thin body does
			// not bias the result. Axes thinner than 0.0001 count as zero.
			Vector3 side = new Vector3(body.size.x > 1e-4f ? offset.x / body.size.x : 0f,
				body.size.y > 1e-4f ? offset.y / body.size.y : 0f,
				body.size.z > 1e-4f ? offset.z / body.size.z : 0f);
			Func<Vector3, Vector3> turn = null;
			string found = "forward already";
			// Strict comparisons let ties fall through to X or Z. A panel centred on the body, or
			// in front of it, leaves the drawer unturned.
			if (Mathf.Abs(side.y) > Mathf.Abs(side.x) && Mathf.Abs(side.y) > Mathf.Abs(side.z))
			{
				found = side.y > 0f ? "up" : "down";
				turn = side.y > 0f ? (Func<Vector3, Vector3>)(v => new Vector3(v.x, -v.z, v.y))
					: v => new Vector3(v.x, v.z, -v.y);
			}
			else if (Mathf.Abs(side.x) > Mathf.Abs(side.z))
			{
				found = side.x > 0f ? "right" : "left";
				turn = side.x > 0f ? (Func<Vector3, Vector3>)(v => new Vector3(-v.z, v.y, v.x))
					: v => new Vector3(v.z, v.y, -v.x);
			}
			else if (side.z < 0f)
			{
				found = "backward";
				turn = v => new Vector3(-v.x, v.y, -v.z);
			}
			// No turn is needed when the panel already sits at +Z.
			if (turn == null) { Log.Debug("  FBX front: " + found); return; }
			for (int i = 0; i < vertices.Count; i++) vertices[i] = turn(vertices[i]);
			Log.Info("Drawer model was facing " + found + "; turned to face forward.");
		}

		/// <summary>UVs copied verbatim from a model's own texture layer, in file (per polygon vertex) order - the coordinates the model's author actually painted against, unlike a projection of whatever point ends up facing forward.</summary>
		private static List<Vector2> FileUvs(List<Part> parts, int total)
		{
			List<Vector2> uvs = new List<Vector2>(total);
			foreach (Part part in parts)
				for (int i = 0; i < part.PolygonIndices.Length; i++)
					uvs.Add(UvFor(part, i));
			while (uvs.Count < total) uvs.Add(Vector2.zero);
			return uvs;
		}

		/// <summary>UVs by projecting each submesh's own triangles onto its 2D extent, indexing by vertex (not polygon corner) since submeshes can share vertices across triangles.</summary>
		private static List<Vector2> PlanarUvs(List<Vector3> vertices,
			List<List<int>> submeshes, float tiles)
		{
			List<Vector2> uvs = new List<Vector2>(vertices.Count);
			// Vertices shared between triangles take the UV of the last triangle that touches
			// them.
			for (int i = 0; i < vertices.Count; i++) uvs.Add(Vector2.zero);
			foreach (List<int> triangles in submeshes)
				for (int i = 0; i + 2 < triangles.Count; i += 3)
				{
					// A face is projected by its own plane.
					Vector3 a = vertices[triangles[i]],
						b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
					// The cross product's length does not matter; only its largest component
					// chooses the plane.
					Vector3 normal = Vector3.Cross(b - a, c - a);
					for (int corner = 0; corner < 3; corner++)
						uvs[triangles[i + corner]] = Project(vertices[triangles[i + corner]], normal) * tiles;
				}
			return uvs;
		}

		/// <summary>Projects a point onto the axis plane its face's normal leans toward most.</summary>
		private static Vector2 Project(Vector3 point, Vector3 normal)
		{
			float absX = Mathf.Abs(normal.x), absY = Mathf.Abs(normal.y), absZ = Mathf.Abs(normal.z);
			// Ties go to X, then Y, so a degenerate zero normal projects onto the Z/Y plane.
			if (absX >= absY && absX >= absZ) return new Vector2(point.z, point.y);
			if (absY >= absZ) return new Vector2(point.x, point.z);
			return new Vector2(point.x, point.y);
		}

		private static Bounds Extent(List<Vector3> vertices, int from, int to)
		{
			// An empty or out-of-range span gives zero-size bounds at the origin.
			if (to <= from || from >= vertices.Count) return new Bounds();
			Bounds bounds = new Bounds(vertices[from], Vector3.zero);
			for (int i = from; i < to && i < vertices.Count; i++) bounds.Encapsulate(vertices[i]);
			return bounds;
		}

		/// <summary>One file vertex, stood upright the way the scene's up axis says.</summary>
		private static Vector3 Convert(double[] source, int index, Axes axes)
		{
			int offset = index * 3;
			float x = (float)source[offset], y = (float)source[offset + 1], z = (float)source[offset + 2];
			// This matches the other Convert, but without the mirror: Build keeps the file's
			// handedness and its own winding.
			if (axes.Up == 1) return new Vector3(x, axes.UpSign < 0 ? -y : y, z);
			return new Vector3(x, axes.UpSign < 0 ? -z : z, -y);
		}

		/// <summary>The UV for the corner frame in question, resolving the file's indirection - a mesh's UVs are stored as unique values in its first UV set, with a per-corner index naming which one each frame uses.</summary>
		private static Vector2 UvFor(Part part, int polygonVertex)
		{
			if (part.Uvs == null) return Vector2.zero;
			int record = part.UvIndices != null
				? (polygonVertex < part.UvIndices.Length ? part.UvIndices[polygonVertex] : -1)
				: polygonVertex;
			// A missing or out-of-range UV record gives (0,0) rather than throwing.
			if (record < 0 || record * 2 + 1 >= part.Uvs.Length) return Vector2.zero;
			return new Vector2((float)part.Uvs[record * 2], (float)part.Uvs[record * 2 + 1]);
		}

		/// <summary>FBX paths separate on either slash - the properties keep whatever
		/// the authoring tool wrote, and a Windows tool writes backslashes.</summary>
		private static readonly char[] Separators = { '/', '\\' };
		/// <summary>
		/// A single '\0'. Splitting on it keeps the part of an FBX name before its class suffix.
		/// </summary>
		private static readonly char[] Terminator = new char[1];

		/// <summary>The texture inside a model, sorted into what each map is for.</summary>
		public sealed class Skin
		{
			public byte[] Colour;
			public byte[] Normal;
			public byte[] Emission;
		}

		/// <summary>Where a file says its up axis is. Stated flag kept separately: not saying is how most exporters behave, and is not the same as saying Z.</summary>
		private sealed class Axes
		{
			public bool Stated;
			public int Up = 2;
			public int UpSign = 1;
		}

		private sealed class Part
		{
			public double[] Vertices;
			public int[] PolygonIndices;
			public double[] Uvs;
			public int[] UvIndices;
			public double[] Normals;
			public int[] NormalIndices;
			public bool NormalsByVertex;
			public double[] Colors;
			public int[] ColorIndices;
			public bool ColorsByVertex;
		}

		private sealed class Node
		{
			public string Name;
			public readonly List<object> Properties = new List<object>();
			public readonly List<Node> Children = new List<Node>();
		}

		/// <summary>Which way is forward on a model the engine cannot be relied on to point.</summary>
		public enum Front { Read, Forward, Backward, Up, Down, Left, Right }

		/// <summary>A model's mesh, and what the offsets and scaling applied to it were.</summary>
		public sealed class Result
		{
			public Mesh Mesh;
			public Fit Fitted;
			// The panel's share of the mesh, measured after every offset.
			public Bounds PanelBounds;
			public bool HasPanel;
			public string TextureName;
			// Every picture the model carries, already sorted into kinds.
			public readonly List<Skin> Skins = new List<Skin>();
		}

		/// <summary>How a model was fitted: the offset and scale applied to it.</summary>
		public sealed class Fit
		{
			public Vector3 Offset;
			public float Scale = 1f;
		}
	}
}
