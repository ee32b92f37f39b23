using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The blank placeholder models the part ships in place of art it does not hold: plain OBJ text with a colour
    /// after each vertex, where a face's vertex, uv and normal share one index.
    /// </summary>
    internal static class PlaceholderModels
    {
        /// <summary>The placeholder model of that name as a readable mesh; null when the part ships none.</summary>
        internal static Mesh Read(string name)
        {
            using Stream stream = typeof(PlaceholderModels).Assembly.GetManifestResourceStream("MidgardPlus.Models." + name + ".obj");
            if (stream == null)
            {
                return null;
            }
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            using StreamReader reader = new StreamReader(stream);
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                string[] p = line.Split(' ');
                switch (p[0])
                {
                    case "v":
                        vertices.Add(new Vector3(F(p[1]), F(p[2]), F(p[3])));
                        colors.Add(p.Length >= 7 ? new Color(F(p[4]), F(p[5]), F(p[6])) : Color.white);
                        break;
                    case "vt": uv.Add(new Vector2(F(p[1]), F(p[2]))); break;
                    case "vn": normals.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                    case "f":
                        for (int i = 1; i <= 3; i++) triangles.Add(int.Parse(p[i].Split('/')[0], CultureInfo.InvariantCulture) - 1);
                        break;
                }
            }
            Mesh mesh = new Mesh { name = name, isReadable = true };
            mesh.vertices = vertices.ToArray();
            mesh.uv = uv.ToArray();
            mesh.normals = normals.ToArray();
            mesh.colors = colors.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
