/*
 * Describes a routing of one pad, optionally through a mode, for XML serialization: the string
 * attributes are what gets written and read, and the linked pad and mode objects fill in any of
 * those strings left empty.
 */
using System;
using static EVDERIA.ChipModel;

namespace IOMux
{
    public class RouteInfo
    {
        [System.Xml.Serialization.XmlAttribute("padNet")]
        public string PadNetId
        {
            get
            {
                // A stored id takes precedence; an empty one falls back to the linked pad, so
                // routes built from objects still write their id.
                if (String.IsNullOrEmpty(_PadNetId) && Pad != null)
                    return Pad.Id;
                else
                    return _PadNetId;
            }
            set
            {
                _PadNetId = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("mode")]
        public string ModeId
        {
            get
            {
                if (String.IsNullOrEmpty(_ModeId) && Mode != null)
                    return Mode.Id;
                else
                    return _ModeId;
            }
            set
            {
                _ModeId = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("ball")]
        public string Ball
        {
            get
            {
                // With no stored ball, the ball comes from the pad's first connection.
                if (String.IsNullOrEmpty(_Ball) && Pad != null)
                    return Pad.Connections[0].Ball;
                else
                    return _Ball;
            }
            set
            {
                _Ball = value;
            }
        }
        /// <summary>
        /// The serializer skips this property, so a deserialized route has null Pad and Mode and
        /// relies on the stored strings.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public PadNet Pad { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public PadNet.Mode Mode { get; set; }
        private string _PadNetId = string.Empty;
        private string _ModeId = string.Empty;
        private string _Ball = string.Empty;

        public RouteInfo()
        { }

        public RouteInfo(PadNet pad, PadNet.Mode mode)
        {
            Pad = pad;
            Mode = mode;
        }

        public override string ToString()
        {
            // Without a mode, only the pad name and ball are shown.
            if (Mode == null)
                return String.Format("{0} ({1})", Pad.Name, Ball);
            else
                return String.Format("{0} - {1} ({2})", Mode.Name, Pad.Name, Ball);
        }
    }
}
