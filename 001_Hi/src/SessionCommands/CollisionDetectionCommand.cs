/*
 * Defines a session command that, when run, sets the shell's collision-detection switch to its
 * Enable value. The factory entry added by Reg calls the XML constructor. MakeXmlSource writes the
 * same Enable element back out. GetCommandTitle builds a localized title that shows whether
 * detection is on or off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.SessionCommands
{
    // Session-shell command that toggles collision detection.
    [DisplayName("Collision Detection")]
    [CultureText("zh-Hant", "碰撞偵測")]
    [CultureText("zh-Hans", "碰撞检测")]
    [CultureText("vi", "Kiểm tra va chạm")]
    [CultureText("ja", "干渉チェック")]
    [CommandCatalog(CommandCategory.Setup, Order = 2)]
    public class CollisionDetectionCommand : ITitleCommand
    {
        /// <summary>
        /// TryAdd leaves any generator already registered under XName in place, so calling Reg
        /// twice is harmless. The generator uses only the element and base-directory arguments.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            (factory ?? XFactory.Default).Generators.TryAdd(XName, (c, d, e, f, g) => new CollisionDetectionCommand(c, d));
        }

        public static string XName
        {
            get { return nameof(CollisionDetectionCommand); }
        }

        /// <summary>
        /// XML constructor.
        /// </summary>
        public CollisionDetectionCommand(XElement src, string baseDirectory)
        {
            // If there is no Enable element, the field default of true is kept, so an empty
            // element enables detection. XmlConvert.ToBoolean accepts "true", "false", "1" or "0"
            // and throws FormatException on any other text.
            if (src.Element(nameof(Enable)) != null)
                this.Enable = System.Xml.XmlConvert.ToBoolean(src.Element(nameof(Enable)).Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName,
                new XElement(nameof(Enable), Enable));
        }

        public CollisionDetectionCommand() { }

        private bool enable = true;

        [CommandField(Label = "Enable Collision Detection")]
        [CultureText("zh-Hant", "啟用碰撞偵測", Key = "Enable Collision Detection")]
        [CultureText("zh-Hans", "启用碰撞检测", Key = "Enable Collision Detection")]
        [CultureText("vi", "Bật kiểm tra va chạm", Key = "Enable Collision Detection")]
        [CultureText("ja", "干渉チェックを有効化", Key = "Enable Collision Detection")]
        public bool Enable
        {
            get { return enable; }
            set { enable = value; }
        }

        public System.Collections.Generic.IEnumerable<Action> Run(SessionShell sessionShell)
        {
            // The assignment is deferred. It happens only when the caller invokes the yielded
            // action, and it reads Enable at that moment.
            yield return () => sessionShell.EnableCollisionDetection = Enable;
        }

        public string GetCommandTitle(ICommandTextSource text)
        {
            // Example: with Enable false, the title is text["Collision Detection"] + " " +
            // text["Disabled"].
            return text["Collision Detection"] + " " + (Enable
                ? text["Enabled"]
                : text["Disabled"]);
        }

    }


}
