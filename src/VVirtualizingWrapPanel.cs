/*
 * Lays out equal-size tiles in rows as wide as the viewport allows and serves as its own
 * IScrollInfo, so the ScrollViewer reads extent, viewport and offset from it. Each measure pass
 * recomputes the extent from the owner's item count, clamps the offset, works out which item
 * indices fall in the visible rows, generates those containers in order through the
 * ItemContainerGenerator, and removes realized children outside that range. Arrange then places
 * each child by its item index. The scroll methods only move the offset and invalidate measure, so
 * clamping and realization happen on the next measure pass.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ZalveLix.Foundation.Controls
{
    /// <summary>
    /// Wraps fixed-size tiles into rows and scrolls them itself, realizing only the tiles in view.
    /// </summary>
    public class VVirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
    {
        public double ItemWidth { get; set; } = 160;
        public double ItemHeight { get; set; } = 300;

        private Size _Extent, _Viewport;
        private double _Offset;

        /// <summary>
        /// Whole tiles that fit across the viewport, but never fewer than one; a width of 500 gives
        /// 500 / 160 = 3.125, so 3 columns.
        /// </summary>
        private int Columns => Math.Max(1, (int)(_Viewport.Width / ItemWidth));

        /// <summary>
        /// Drops the realized tiles and the offset and lays out again from the first item.
        /// </summary>
        public void Reset()
        {
            ItemContainerGenerator?.RemoveAll();
            RemoveInternalChildRange(0, InternalChildren.Count);
            _Offset = 0;
            InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // InternalChildren is read first: it is what makes the generator available.
            var children = InternalChildren;
            var generator = ItemContainerGenerator;
            int count = ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;

            _Viewport = availableSize;
            // Rows are rounded up: 7 items in 3 columns give (7 + 2) / 3 = 3 rows, so 900 high.
            _Extent = new Size(Columns * ItemWidth, (count + Columns - 1) / Columns * ItemHeight);
            // Min runs before Max, so when the content is shorter than the viewport the offset
            // ends at 0 rather than going negative.
            _Offset = Math.Max(0, Math.Min(_Offset, _Extent.Height - _Viewport.Height));
            // First item of the row that contains the offset: an offset of 650 with 3 columns
            // gives row 2, so item 6.
            int first = (int)(_Offset / ItemHeight) * Columns;
            // End of the last row that touches the viewport, capped at the item count: (650 + 800)
            // / 300 rounds up to 5 rows, or 15 items. With 7 items, last is 6. With no items, last
            // is -1, so nothing is generated and every child is removed below.
            int last = Math.Min(count, (int)Math.Ceiling((_Offset + _Viewport.Height) / ItemHeight) * Columns) - 1;

            var start = generator.GeneratorPositionFromIndex(first);
            // A realized item has Offset 0 and already sits at child Index. Otherwise the position
            // is counted from the preceding realized item, so the new child goes right after it;
            // with nothing realized, (-1, 1) gives child 0.
            int childIndex = start.Offset == 0 ? start.Index : start.Index + 1;
            // With allowStartAtRealizedItem set to true, containers that already exist are
            // returned with isNew false and only measured again.
            using (generator.StartAt(start, GeneratorDirection.Forward, true))
            {
                for (int i = first; i <= last; i++, childIndex++)
                {
                    var child = (UIElement)generator.GenerateNext(out bool isNew);
                    if (isNew)
                    {
                        // Children must keep the generator's order of realized items, because
                        // GeneratorPosition(i, 0) maps child i back to its item in the removal and
                        // arrange passes.
                        InsertInternalChild(childIndex, child);
                        generator.PrepareItemContainer(child);
                    }
                    child.Measure(new Size(ItemWidth, ItemHeight));
                }
            }

            // Walks backwards, so removing a child does not shift the indices still to be visited.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                int index = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                if (index < first || index > last)
                {
                    // The generator entry and the child are removed together, so the two stay in
                    // step.
                    generator.Remove(new GeneratorPosition(i, 0), 1);
                    RemoveInternalChildRange(i, 1);
                }
            }

            // Lets the ScrollViewer read the new extent, viewport and offset.
            ScrollOwner?.InvalidateScrollInfo();
            // When the space is unbounded, the panel asks for its full extent; otherwise it takes
            // exactly what it is given.
            return new Size(double.IsInfinity(availableSize.Width) ? _Extent.Width : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? _Extent.Height : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                int index = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
                // Item 7 with 3 columns goes to column 1 and row 2: x = 160 and y = 600 minus the
                // offset.
                InternalChildren[i].Arrange(new Rect(index % Columns * ItemWidth, index / Columns * ItemHeight - _Offset, ItemWidth, ItemHeight));
            }
            return finalSize;
        }

        public bool CanHorizontallyScroll { get; set; }
        public bool CanVerticallyScroll { get; set; }
        public double ExtentWidth => _Extent.Width;
        public double ExtentHeight => _Extent.Height;
        public double ViewportWidth => _Viewport.Width;
        public double ViewportHeight => _Viewport.Height;
        /// <summary>
        /// Only vertical scrolling is supported; the horizontal offset stays 0 and the horizontal
        /// methods do nothing.
        /// </summary>
        public double HorizontalOffset => 0;
        public double VerticalOffset => _Offset;
        public ScrollViewer ScrollOwner { get; set; }

        public void SetVerticalOffset(double offset)
        {
            // The value is stored as given. The next MeasureOverride clamps it before it is used
            // to choose which tiles to realize.
            _Offset = offset;
            InvalidateMeasure();
        }

        public void SetHorizontalOffset(double offset)
        {
        }

        /// <summary>
        /// A line moves 20 units, a wheel notch 60, and a page one viewport height.
        /// </summary>
        public void LineUp() => SetVerticalOffset(_Offset - 20);
        public void LineDown() => SetVerticalOffset(_Offset + 20);
        public void PageUp() => SetVerticalOffset(_Offset - _Viewport.Height);
        public void PageDown() => SetVerticalOffset(_Offset + _Viewport.Height);
        public void MouseWheelUp() => SetVerticalOffset(_Offset - 60);
        public void MouseWheelDown() => SetVerticalOffset(_Offset + 60);
        public void LineLeft() { }
        public void LineRight() { }
        public void PageLeft() { }
        public void PageRight() { }
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }
        /// <summary>
        /// Returns the rectangle as given and changes no offset.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle) => rectangle;
    }
}
