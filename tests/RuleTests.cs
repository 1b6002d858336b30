using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

// The rules in the first commit's own files that the jobs rest on: the predicate formulas behind
// StateTransition's predicateFormula, the text form of grid coordinates in saves and predicates, and
// the triangulation behind clip polygons.
public class RuleTests
{
  static bool Eval(string formula, params string[] trueNames)
  {
    Dictionary<string, bool> values = new Dictionary<string, bool>();
    foreach (string name in new[] { "a", "b", "c" })
    {
      values[name] = trueNames.Contains(name);
    }
    return new BooleanFormulaParser.Formula(formula).Evaluate(values);
  }

  [Fact]
  public void FormulasBindRightToLeftAndNotTakesTheRest()
  {
    // "a | b & c" is a | (b & c); "a & b | c" is a & (b | c).
    Assert.True(Eval("a | b & c", "a"));
    Assert.False(Eval("a & b | c", "c"));
    Assert.True(Eval("(a & b) | c", "c"));
    // "!a & b" is !(a & b).
    Assert.True(Eval("!a & b", "a"));
    Assert.False(Eval("!(a | b)", "b"));
    // A name the state does not hold is false.
    Assert.False(Eval("missing"));
    Assert.True(Eval("!missing"));
    // An empty formula holds and a missing one does not, as in the one-off evaluate.
    Assert.True(Eval(" "));
    Assert.False(Eval(null));
  }

  [Fact]
  public void GridCoordsReadTheirOwnTextFormAndFloorToCells()
  {
    GridCoords coords = new GridCoords(new GridCoords(2.5f, -0.5f).encode());
    Assert.True(coords.Equals(new GridCoords(2.5f, -0.5f)));
    Assert.Equal(2, coords.getRow());
    Assert.Equal(-1, coords.getCol());
    Assert.True(GridCoords.INVALID.Invalid());
    Assert.False(GridCoords.INVALID.Equals(GridCoords.INVALID));

    // The text form is the same where the culture writes decimal commas.
    CultureInfo culture = CultureInfo.CurrentCulture;
    CultureInfo.CurrentCulture = new CultureInfo("de-DE");
    try
    {
      Assert.Equal("2.5,-0.5", new GridCoords(2.5f, -0.5f).encode());
      Assert.True(new GridCoords("2.5,-0.5").Equals(new GridCoords(2.5f, -0.5f)));
    }
    finally
    {
      CultureInfo.CurrentCulture = culture;
    }
  }

  [Fact]
  public void TriangulationCoversSimplePolygonsInEitherWinding()
  {
    Vector2[] square = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
    Assert.Equal(6, Triangulator.Triangulate(square).Count);
    Assert.Equal(6, Triangulator.Triangulate(square.Reverse().ToArray()).Count);

    // An L shape: concave, 6 corners, 4 triangles whose areas add up to the shape's 3 units.
    Vector2[] l = { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 1), new Vector2(1, 1), new Vector2(1, 2), new Vector2(0, 2) };
    List<int> indices = Triangulator.Triangulate(l);
    Assert.Equal(12, indices.Count);
    float area = 0;
    for (int i = 0; i < indices.Count; i += 3)
    {
      Vector2 p = l[indices[i]], q = l[indices[i + 1]], r = l[indices[i + 2]];
      area += Mathf.Abs((q.x - p.x) * (r.y - p.y) - (r.x - p.x) * (q.y - p.y)) / 2;
    }
    Assert.Equal(3f, area, 3);
    Assert.Empty(Triangulator.Triangulate(new[] { Vector2.zero, Vector2.one }));
  }
}
