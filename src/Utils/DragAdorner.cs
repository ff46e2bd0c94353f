/*
 * Shows a picture of the dragged tree item on the adorner layer of the tree. LeftOffset and TopOffset
 * place it at the pointer; the picture does not take part in hit testing, so drops reach the items
 * underneath.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Utils
{
    public class DragAdorner : Adorner
    {
        private readonly UIElement _Child;
        private double _LeftOffset;
        private double _TopOffset;

        /// <summary>
        /// With useVisualBrush the adorner paints a copy of adornElement, which can stay where it is
        /// in the visual tree; otherwise adornElement itself is shown and must have no parent.
        /// </summary>
        public DragAdorner(UIElement owner, UIElement adornElement, bool useVisualBrush, double opacity)
            : base(owner)
        {
            if (useVisualBrush)
            {
                Rectangle picture = new Rectangle();
                picture.Width = adornElement.RenderSize.Width;
                picture.Height = adornElement.RenderSize.Height;
                picture.Fill = new VisualBrush(adornElement);
                _Child = picture;
            }
            else
            {
                _Child = adornElement;
            }

            _Child.Opacity = opacity;
            IsHitTestVisible = false;
            AddVisualChild(_Child);
        }

        public double LeftOffset
        {
            get { return _LeftOffset; }
            set
            {
                _LeftOffset = value;
                UpdatePosition();
            }
        }

        public double TopOffset
        {
            get { return _TopOffset; }
            set
            {
                _TopOffset = value;
                UpdatePosition();
            }
        }

        private void UpdatePosition()
        {
            AdornerLayer layer = Parent as AdornerLayer;
            if (layer != null)
            {
                layer.Update(AdornedElement);
            }
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_LeftOffset, _TopOffset));
            return result;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _Child;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _Child.Measure(constraint);
            return _Child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _Child.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
