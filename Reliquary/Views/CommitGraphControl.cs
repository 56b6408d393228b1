using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;
using Reliquary.Core.Git;
using System.Collections.Generic;

namespace Reliquary.Views;

/// <summary>
/// Кастомная отрисовка графа коммитов: вертикальные линии ветвей + маркер
/// коммита строки — в стиле JetBrains Git Log. Отрисовка повторяет готовую
/// раскладку (<see cref="CommitGraphResult"/>).
/// </summary>
public sealed class CommitGraphControl : Control
{
    public static readonly StyledProperty<CommitGraphResult?> GraphProperty =
        AvaloniaProperty.Register<CommitGraphControl, CommitGraphResult?>(nameof(Graph));

    public static readonly StyledProperty<string?> RowShaProperty =
        AvaloniaProperty.Register<CommitGraphControl, string?>(nameof(RowSha));

    /// <summary>Ширина ячейки линии (px).</summary>
    public const double LaneW = 14;

    /// <summary>Высота строки (px).</summary>
    public const double RowH = 22;

    private const double DotRadius = 4; // радиус маркера
    private const int LaneColours = 6; // размер палитры линий

    public CommitGraphResult? Graph
    {
        get => GetValue(GraphProperty);
        set => SetValue(GraphProperty, value);
    }

    /// <summary>SHA рисуемой строки: отрисовка берёт из Graph только сегменты линий, проходящих через эту строку.</summary>
    public string? RowSha
    {
        get => GetValue(RowShaProperty);
        set => SetValue(RowShaProperty, value);
    }

    static CommitGraphControl()
    {
        AffectsRender<CommitGraphControl>(GraphProperty, RowShaProperty);
        // Only Graph changes the lane count and so the width; RowSha changes just repaint.
        AffectsMeasure<CommitGraphControl>(GraphProperty);
    }

    public CommitGraphControl()
    {
        // Палитру берём из ресурсов темы AppLane0..5 (динамически, под активную тему).
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    private IBrush LaneBrush(int lane)
    {
        // The double modulo keeps the index in 0..5 even for a negative lane, e.g. lane -1 gives
        // (-1 % 6 + 6) % 6 = 5. Gray is used when the theme has no such brush.
        if (this.TryFindResource("AppLane" + ((lane % LaneColours) + LaneColours) % LaneColours, ActualThemeVariant, out var brush)
            && brush is IBrush b)
        {
            return b;
        }
        return Brushes.Gray;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var lanes = Graph?.Lanes ?? 1;
        // The width is never below one lane, e.g. 3 lanes give 42 px and a null graph gives 14 px.
        return new Size(Math.Max(1, lanes) * LaneW, RowH);
    }

    public override void Render(DrawingContext ctx)
    {
        // This is the lane centre, e.g. lane 2 gives 28 + 7 = 35 px.
        double X(int lane) => (lane * LaneW) + LaneW / 2;

        var g = Graph;
        if (g is null || string.IsNullOrEmpty(RowSha))
        {
            return;
        }
        var nodes = g.Nodes;
        // Maps each SHA to its row. With a duplicate SHA, the last row wins.
        var index = new Dictionary<string, int>(nodes.Count);
        for (int i = 0; i < nodes.Count; i++)
        {
            index[nodes[i].Sha] = i;
        }
        if (!index.TryGetValue(RowSha, out var here))
        {
            return; // строки ещё нет в раскладке (догрузка) — пустая ячейка лучше мусора
        }
        // Before layout Bounds is zero, so the nominal row height is used.
        var h = Bounds.Height > 0 ? Bounds.Height : RowH;
        var mid = h / 2;

        foreach (var edge in g.Edges)
        {
            // Edges whose ends are not both in the layout are skipped.
            if (!index.TryGetValue(edge.ToSha, out var yTo) || !index.TryGetValue(edge.FromSha, out var yFrom))
            {
                continue;
            }
            // Only edges whose parent row lies below its child row are drawn.
            if (yFrom <= yTo)
            {
                continue;
            }
            var topNode = nodes[yTo];        // выше (потомок)
            var botNode = nodes[yFrom];      // ниже в DAG (родитель)
            // The segment takes the colour of the parent's lane in every row it crosses.
            var pen = new Pen(LaneBrush(botNode.Y), 1.6);
            // In the child's row the line runs from its dot at mid-height down to the parent's
            // lane at the bottom edge. In the parent's row it rises from the top to the dot. Rows
            // in between get a full vertical.
            if (here == yTo)
            {
                ctx.DrawLine(pen, new Point(X(topNode.Y), mid), new Point(X(botNode.Y), h));
            }
            else if (here == yFrom)
            {
                ctx.DrawLine(pen, new Point(X(botNode.Y), 0), new Point(X(botNode.Y), mid));
            }
            else if (here > yTo && here < yFrom)
            {
                ctx.DrawLine(pen, new Point(X(botNode.Y), 0), new Point(X(botNode.Y), h));
            }
        }

        var node = nodes[here];
        var cx = X(node.Y);
        var brush = LaneBrush(node.Y);
        ctx.DrawEllipse(brush, null, new Point(cx, mid), DotRadius, DotRadius);
    }
}
