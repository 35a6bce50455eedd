/*
 * Wraps another session command behind an on/off switch. When the switch is off or no inner
 * command is set, Run yields no actions. The XML constructor reads IsEnabled from a child element
 * or an attribute. It builds the inner command with XFactory.GenByChild from the Command element.
 * MakeXmlSource nests the inner command's XML under a Command element in the same way.
 */
using System;
using System.Collections.Generic;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.Common;
using System.Xml.Linq;
using Hi.Common.PathUtils;

namespace Hi.SessionCommands
{
    public class EnablingWrapper : ISessionCommand
    {
        public static void Reg(XFactory factory = null)
        {
            (factory ?? XFactory.Default).Generators.TryAdd(XName, (c, d, e, f, g) => new EnablingWrapper(c, d, e, f, g));
        }

        public static string XName
        {
            get { return nameof(EnablingWrapper); }
        }

        public EnablingWrapper(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress, object[] res)
        {
            // The value from PathUtil.GetFileDirectory, built from baseDirectory and relFile,
            // becomes the base directory handed to the inner command for both reading and writing.
            string file = PathUtil.GetFileDirectory(baseDirectory, relFile);
            // A child element takes precedence over an attribute of the same name. When both are
            // absent, IsEnabled stays true.
            if (src.Element(nameof(IsEnabled)) != null)
                this.IsEnabled = System.Xml.XmlConvert.ToBoolean(src.Element(nameof(IsEnabled)).Value);
            else if (src.Attribute(nameof(IsEnabled)) != null)
                this.IsEnabled = System.Xml.XmlConvert.ToBoolean(src.Attribute(nameof(IsEnabled)).Value);
            if (src.Element(nameof(Command)) != null)
                this.Command = XFactory.GenByChild<ISessionCommand>(
                    src.Element(nameof(Command)), file, progress, true, res);

        }
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            string file = PathUtil.GetFileDirectory(baseDirectory, relFile);

            return new XElement(XName,
                new XElement(nameof(IsEnabled), IsEnabled),
                Command == null ? null : new XElement(nameof(Command), Command.MakeXmlSource(file, relFile, exhibitionOnly)));
        }
        private bool isEnabled = true;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }


        private ISessionCommand command;

        public ISessionCommand Command
        {
            get { return command; }
            set { command = value; }
        }

        public EnablingWrapper() { }
        public EnablingWrapper(ISessionCommand command) 
        {
            this.Command = command;
        }

        public IEnumerable<Action> Run(SessionShell sessionShell)
        {
            // Run is an iterator, so IsEnabled and Command are checked when enumeration starts,
            // not when Run is called. The inner actions are forwarded one by one, unchanged.
            if (this.IsEnabled && this.Command != null)
                foreach (var a in this.Command.Run(sessionShell))
                    yield return a;
        }

    }


}
