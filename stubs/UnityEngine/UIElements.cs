// Stands in for Unity's UI Toolkit: a VisualElement tree with names, classes and inline styles;
// MarkDirtyRepaint makes UnityHost.Frame call generateVisualContent, whose Painter2D records its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
	public enum DisplayStyle { Flex, None }
	public enum LineCap { Butt, Round }

	public struct StyleEnum<T> where T : struct
	{
		public T value;
		public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
		public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.value.Equals(b.value);
		public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
		public override bool Equals(object o) => o is StyleEnum<T> s && this == s;
		public override int GetHashCode() => value.GetHashCode();
	}
	public struct StyleFloat { public float value; public static implicit operator StyleFloat(float v) => new StyleFloat { value = v }; }
	public struct Length { public float value; }
	public struct StyleLength { public Length value; }
	public struct StyleColor { public Color value; public static implicit operator StyleColor(Color v) => new StyleColor { value = v }; }

	public class IStyle
	{
		public StyleEnum<DisplayStyle> display;
		public StyleFloat opacity = 1f;
		public StyleLength width, height;
		public StyleColor color, backgroundColor;
	}
	public struct IResolvedStyle { public float width, height; }

	public class VisualElement
	{
		internal static readonly HashSet<VisualElement> dirty = new HashSet<VisualElement>();
		readonly List<VisualElement> kids = new List<VisualElement>();
		readonly List<string> classes = new List<string>();
		public string name;
		public VisualElement parent { get; private set; }
		public IStyle style { get; } = new IStyle();
		/// <summary>
		/// Unity's resolved style comes from layout; this stub copies the inline style width and
		/// height, so an element without them reads 0 by 0.
		/// </summary>
		public IResolvedStyle resolvedStyle => new IResolvedStyle { width = style.width.value.value, height = style.height.value.value };
		public Action<MeshGenerationContext> generateVisualContent;
		public class UxmlFactory : UxmlFactory<VisualElement> { }

		public void Add(VisualElement child) { child.parent?.Remove(child); child.parent = this; kids.Add(child); }
		public void Remove(VisualElement child) { if (kids.Remove(child)) child.parent = null; }
		public void Clear() { foreach (VisualElement k in kids) k.parent = null; kids.Clear(); }
		public int childCount => kids.Count;
		public VisualElement this[int i] => kids[i];
		public IEnumerable<VisualElement> Children() => kids;
		internal IEnumerable<VisualElement> Tree() => new[] { this }.Concat(kids.SelectMany(k => k.Tree()));

		public void AddToClassList(string c) { if (!classes.Contains(c)) classes.Add(c); }
		public void RemoveFromClassList(string c) => classes.Remove(c);
		public bool ClassListContains(string c) => classes.Contains(c);
		public void EnableInClassList(string c, bool enable) { if (enable) AddToClassList(c); else RemoveFromClassList(c); }

		public void MarkDirtyRepaint() => dirty.Add(this);
		internal static void Repaint()
		{
			foreach (VisualElement e in dirty.ToArray())
			{
				dirty.Remove(e);
				e.generateVisualContent?.Invoke(new MeshGenerationContext());
			}
		}
	}

	public static class UQueryExtensions
	{
		public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
			e.Tree().OfType<T>().FirstOrDefault(x => (name == null || x.name == name) && (className == null || x.ClassListContains(className)));
		public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);
	}

	public class TextElement : VisualElement { public string text = ""; }
	public class Label : TextElement
	{
		public Label() { }
	}

	public class UIDocument : MonoBehaviour { public VisualElement rootVisualElement { get; } = new VisualElement(); }
	public class UxmlFactory<T> where T : VisualElement, new() { }

	public struct Angle
	{
		float deg;
		public static Angle Degrees(float v) => new Angle { deg = v };
		public override string ToString() => deg + "deg";
	}

	public class MeshGenerationContext { public Painter2D painter2D { get; } = new Painter2D(); }

	public class Painter2D
	{
		public readonly List<string> calls = new List<string>();
		public float lineWidth = 1f;
		public Color strokeColor = Color.black;
		public LineCap lineCap;
		public void BeginPath() => calls.Add("BeginPath");
		public void Arc(Vector2 center, float radius, Angle start, Angle end) => calls.Add($"Arc {center} {radius} {start} {end}");
		public void Stroke() => calls.Add($"Stroke {strokeColor} {lineWidth} {lineCap}");
	}
}
