/*
 * Declares shared enums for code style and data view mode, plus an interface that exposes a
 * background brush.
 */
using System.Windows;
using System.Windows.Media;

namespace IOMux
{
    #region Data Definitions

    public enum CodeStyles
    {
        Basic,
        ExpandedFields,
        CommentedSelections,
        FullComments
    }

    public enum DataViewMode
    {
        SharedPins,
        Comments,
        BallDiagram
    }

    /// <summary>
    /// Implementers need only expose a read-only background brush.
    /// </summary>
    public interface IOverviewRuler
    {
        Brush Background { get; }
    }

    #endregion Data Definitions

}
