/*
 * Extension method that finds the point of an outline farthest from its edges, searching square
 * cells held in a max-heap ordered by each cell's upper bound on reachable distance. The bounding
 * box is tiled into cells; each popped cell may become the best candidate and is split into four
 * half-size children only while its bound could still beat the best by more than precision. Every
 * distance comes from GeometryUtils.CalculateDistanceToPolygon over the whole point list.
 */
using Coinage.Database;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Coinage.Util;

/// <summary>
/// C# port of the mapbox polylabel JavaScript algorithm.
///
/// A raster-based algorithm for finding polygon pole of inaccessibility - the most distant internal
/// point from the polygon outline (not to be confused with centroid, which is not guaranteed to be
/// inside the polygon, e.g. for a U shape). Useful for optimal placement of a Label or Marker inside
/// a polygon.
/// </summary>
internal static class Polylabel
{
  public static FastVec2f GetPolygonPolylabel(
    this IEnumerable<FastVec2f> points,
    float precision = 0.01f
  )
  {
    // find the bounding box of the outer ring
    List<FastVec2f> pointsList = points.ToList();
    int pointsCount = pointsList.Count;
    // No points yields the default vector, and a single point is its own answer.
    if (pointsCount == 0)
    {
      return default;
    }
    else if (pointsCount == 1)
    {
      return pointsList[0];
    }

    float minX = float.MaxValue;
    float minY = float.MaxValue;
    float maxX = float.MinValue;
    float maxY = float.MinValue;
    float midX = 0;
    float midY = 0;

    for (int i = 0; i < pointsCount; i++)
    {
      FastVec2f point = pointsList[i];
      if (point.X < minX)
        minX = point.X;
      if (point.Y < minY)
        minY = point.Y;
      if (point.X > maxX)
        maxX = point.X;
      if (point.Y > maxY)
        maxY = point.Y;

      // Sums feed the vertex average used as the first candidate.
      midX += point.X;
      midY += point.Y;
    }

    float width = maxX - minX;
    float height = maxY - minY;
    // Tiles use the shorter box side: a 10 by 4 box gives 4-unit cells, three columns by one row.
    float cellSize = Math.Min(width, height);
    float h = cellSize / 2;

    // A zero-width or zero-height box has no interior to search, so the first point is returned.
    if (cellSize == 0)
    {
      return pointsList[0];
    }

    // a priority queue of cells in order of their "potential" (max distance to polygon)
    int estimatedCells = (int)(
      Math.Ceiling(width / cellSize) * Math.Ceiling(height / cellSize)
    );
    // Capacity starts at four times the estimated tile count and at least 128; Push doubles it
    // when full.
    var cellQueue = new MaxCellHeap(Math.Max(128, estimatedCells * 4));

    // cover polygon with initial cells
    for (float x = minX; x < maxX; x += cellSize)
    {
      // Each tile is stored by its centre, half a cell in from its corner.
      for (float y = minY; y < maxY; y += cellSize)
      {
        cellQueue.Push(new Cell(x + h, y + h, h, pointsList));
      }
    }

    float cx = midX / pointsCount;
    float cy = midY / pointsCount;

    // The vertex average seeds the best cell with size 0; the top tile replaces it only when its
    // centre lies farther from the edges.
    Cell bestCell = new Cell(cx, cy, 0f, pointsList);
    if (cellQueue.Count > 0 && cellQueue.Peek().Distance > bestCell.Distance)
    {
      bestCell = cellQueue.Peek();
    }

    while (cellQueue.Count > 0)
    {
      Cell cell = cellQueue.Pop();

      if (cell.Distance > bestCell.Distance)
      {
        bestCell = cell;
      }

      // Prune: no point in this cell can beat the best by more than precision.
      if (cell.Max - bestCell.Distance <= precision)
        continue;

      h = cell.H / 2;
      // Half-size times sqrt 2 is a child's half-diagonal, the most its points can gain over its
      // centre distance.
      float h_sqrt2 = h * 1.4142135f;

      AddCellIfValid(
        cell.X - h,
        cell.Y - h,
        h,
        h_sqrt2,
        pointsList,
        bestCell,
        cellQueue
      );
      AddCellIfValid(
        cell.X + h,
        cell.Y - h,
        h,
        h_sqrt2,
        pointsList,
        bestCell,
        cellQueue
      );
      AddCellIfValid(
        cell.X - h,
        cell.Y + h,
        h,
        h_sqrt2,
        pointsList,
        bestCell,
        cellQueue
      );
      AddCellIfValid(
        cell.X + h,
        cell.Y + h,
        h,
        h_sqrt2,
        pointsList,
        bestCell,
        cellQueue
      );
    }

    return new FastVec2f(bestCell.X, bestCell.Y);
  }

  private static void AddCellIfValid(
    float x,
    float y,
    float h,
    float h_sqrt2,
    List<FastVec2f> polygon,
    Cell bestCell,
    MaxCellHeap heap
  )
  {
    Cell cell = new Cell(x, y, h, h_sqrt2, polygon);
    // Children whose bound cannot beat the current best are never queued.
    if (cell.Max > bestCell.Distance)
    {
      heap.Push(cell);
    }
  }

  private struct Cell
  {
    public float X;
    public float Y;
    public float H;
    /// <summary>
    /// Distance plus the half-diagonal bounds every point in the cell; the heap orders by this Max.
    /// </summary>
    public float Max;
    public float Distance;

    /// <summary>
    /// Computes the half-diagonal itself; the other constructor takes it precomputed.
    /// </summary>
    public Cell(float x, float y, float h, List<FastVec2f> polygon)
    {
      X = x;
      Y = y;
      H = h;
      Distance = GeometryUtils.CalculateDistanceToPolygon(x, y, polygon);
      Max = Distance + (h * MathF.Sqrt(2));
    }

    public Cell(
      float x,
      float y,
      float h,
      float h_sqrt2,
      List<FastVec2f> polygon
    )
    {
      X = x;
      Y = y;
      H = h;
      Distance = GeometryUtils.CalculateDistanceToPolygon(x, y, polygon);
      Max = Distance + h_sqrt2;
    }
  }

  /// <summary>
  /// Array-backed binary max-heap on Cell.Max; the children of index i sit at 2i + 1 and 2i + 2.
  /// </summary>
  private class MaxCellHeap
  {
    private Cell[] _buffer;

    public int Count { get; private set; }

    public MaxCellHeap(int initialCapacity)
    {
      _buffer = new Cell[initialCapacity];
    }

    /// <summary>
    /// Peek and Pop expect Count above zero, which every caller checks first.
    /// </summary>
    public Cell Peek() => _buffer[0];

    public void Push(Cell item)
    {
      if (Count == _buffer.Length)
      {
        Array.Resize(ref _buffer, _buffer.Length * 2);
      }
      _buffer[Count] = item;
      HeapifyUp(Count);
      Count++;
    }

    public Cell Pop()
    {
      Cell result = _buffer[0];
      Count--;
      if (Count > 0)
      {
        // The last element moves to the root and sinks to restore heap order.
        _buffer[0] = _buffer[Count];
        HeapifyDown(0);
      }
      return result;
    }

    private void HeapifyUp(int index)
    {
      // The item is held aside while smaller parents shift down, then written once at its final
      // slot.
      Cell item = _buffer[index];
      while (index > 0)
      {
        int parent = (index - 1) >> 1;
        Cell parentItem = _buffer[parent];
        if (item.Max <= parentItem.Max)
          break;
        _buffer[index] = parentItem;
        index = parent;
      }
      _buffer[index] = item;
    }

    private void HeapifyDown(int index)
    {
      Cell item = _buffer[index];
      // Only indices below Count / 2 have a child.
      int half = Count >> 1;
      while (index < half)
      {
        int left = (index << 1) + 1;
        int right = left + 1;
        int largest = left;

        if (right < Count && _buffer[right].Max > _buffer[left].Max)
        {
          largest = right;
        }

        // Stops once the sinking item is at least as large as its bigger child.
        if (item.Max >= _buffer[largest].Max)
          break;
        _buffer[index] = _buffer[largest];
        index = largest;
      }
      _buffer[index] = item;
    }
  }
}
