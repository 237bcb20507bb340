// Stand-in for the Unity engine (UnityEngine.dll): meshes, materials, renderers and textures, as
// plain state the mod recolours and the host can read back. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>A mesh: only the per-vertex UVs and colours the mod reads and writes.</summary>
	public class Mesh : Object
	{
		public Vector2[] uv = new Vector2[0];
		public Color[] colors = new Color[0];
	}

	/// <summary>A texture: a size.</summary>
	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
	}

	/// <summary>A texture whose pixels can be written; kept in memory only.</summary>
	public class Texture2D : Texture
	{
		private readonly Color[] m_pixels;

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
			m_pixels = new Color[width * height];
		}

		public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;

		// Unity uploads the pixels to the GPU here; there is no GPU in the stand-in.
		public void Apply() { }
	}

	/// <summary>A material: the textures set on it by property name.</summary>
	public class Material : Object
	{
		private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

		public void SetTexture(string name, Texture texture) => m_textures[name] = texture;

		public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var texture) ? texture : null;
	}

	/// <summary>Draws something with a material.</summary>
	public class Renderer : Component
	{
		private Material m_material;

		/// <summary>This renderer's own material, made on first use as Unity makes an instance.</summary>
		public Material material
		{
			get => m_material ??= new Material();
			set => m_material = value;
		}
	}

	/// <summary>Draws a skinned mesh (a kerbal's suit pieces).</summary>
	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh;
	}
}
