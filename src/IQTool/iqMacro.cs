/*
 * Models a macro as an ordered list of named actions, each holding named arguments whose bytes are
 * written to XML as a hex string attribute, and stores whole macros with XmlSerializer. Running a
 * macro hands actions to an IQActionPerformer one at a time. A handler subscribed to the
 * performer's ActionPerformed event advances an enumerator over Actions, and Performed is raised
 * once that list is exhausted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// xml serialize
using System.Xml.Serialization;
using System.IO;

namespace IQTool
{
    /// <summary>
    /// Класс для передачи параметров при выполнении события
    /// </summary>
    [Serializable]
    public class IQActionArg
    {
        [XmlAttribute("Type")] public IOLDataType Type;
        /// <summary>
        /// Value itself is XmlIgnore, so this hex string is the only form the bytes take in XML; on
        /// load the setter rebuilds Value from it.
        /// </summary>
        [XmlAttribute("Value")] public String ValueStr {
            get {
                return IOLData.ByteListToString(Value, IOLDataType.hexar);
            }
            set {
                Value = IOLData.StringToByteList(value, IOLDataType.hexar);
            }
        }
        [XmlAttribute("Name")] public String Name = "";
        [XmlIgnore] public List<byte> Value = new List<byte>();

        public IQActionArg() { }
        public IQActionArg(String _name, IOLDataType _type, List<byte> data)
            : this()
        {
            this.Name = _name;
            this.Type = _type;
            // Copying the list keeps later changes to the caller's list out of this argument.
            this.Value = new List<byte>(data);
        }
        public IQActionArg(String _name, IOLDataType _type, IOLData data)
            : this(_name, _type, data.HexArrData) { }
        public IQActionArg(String _name, IOLData data)
            : this(_name, data.Type, data) { }
    }

    /// <summary>
    /// Класс, описывающий действие макроса.
    /// </summary>
    [Serializable]
    public class IQAction
    {
        /// <summary>
        /// Создает доступ к аргументу действия
        /// </summary>
        /// <param name="argName">Имя аргумента</param>
        /// <returns>Первый аргумент с таким именем или null</returns>
        public IQActionArg this[String argName]
        {
            get
            {
                List<IQActionArg> args = this.Args.FindAll(delegate(IQActionArg arg) { return arg.Name == argName; });
                if (args.Count <= 0) return null;
                return args[0];
            }
        }

        [XmlAttribute("Name")] public String Name = "";
        [XmlElement("Arg", typeof(IQActionArg))] public List<IQActionArg> Args = new List<IQActionArg>();

        public IQAction() { }
        public IQAction(String _name, params IQActionArg[] _args)
        {
            this.Name = _name;
            this.Args = new List<IQActionArg>(_args);
        }
    }

    /// <summary>
    /// Класс макросов
    /// </summary>
    [Serializable]
    public class IQMacro
    {
        /// <summary>
        /// Создает доступ к действию по событию
        /// </summary>
        /// <param name="actionName">Действие, при котором срабатывает событие</param>
        /// <returns>Действие, при котором срабатывает событие</returns>
        public IQAction this[string actionName]
        {
            get
            {
                List<IQAction> acts = this.Actions.FindAll(delegate(IQAction action) { return action.Name == actionName; });
                if (acts.Count <= 0) return null;
                return acts[0];
            }
        }
        [XmlAttribute("Name")] public String Name = "";
        [XmlElement("Action", typeof(IQAction))] public List<IQAction> Actions = new List<IQAction>();

        public IQMacro() { }
        public IQMacro(String name) : this() { Name = name; }

        /// <summary>
        /// Adds to the left operand itself and returns it, so m + a changes m as well as giving the
        /// result; no new macro is created.
        /// </summary>
        public static IQMacro operator +(IQMacro macro, IQAction action) { macro.Actions.Add(action); return macro; }

        /// <summary>
        /// Any failure, including an unwritable path, is reported only as false; the writer is closed
        /// in any case.
        /// </summary>
        public Boolean saveToXML(String path)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(IQMacro));
                using (TextWriter writer = new StreamWriter(path))
                {
                    serializer.Serialize(writer, this);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Any read or deserialization failure yields null, so callers must test the result before
        /// use.
        /// </summary>
        public static IQMacro loadFromXML(String path)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(IQMacro));
                using (TextReader reader = new StreamReader(path))
                {
                    return (IQMacro)serializer.Deserialize(reader);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Raised after the last action is reported done; ClearPerformed drops every subscriber at
        /// once.
        /// </summary>
        public event Action Performed;
        public void ClearPerformed() { this.Performed = null; }
        public void perform(IQActionPerformer performer)
        {
            // The handler below captures this enumerator and keeps it between calls, so it marks
            // the running action; Current is null before the first MoveNext and after the last.
            // Actions must not change while a macro runs, or MoveNext throws.
            var actionEnumerator = this.Actions.GetEnumerator();
            
            ActionPerformedHandler handle = delegate(string actionName)
            {
                // Null starts the run; otherwise only a report naming the running action advances
                // it, and other reports are ignored. For actions A, B: handle(null) performs A, a
                // report of A performs B, a report of B moves past the end, Current becomes null
                // and the macro stops. An empty Actions list stops at once.
                if (actionName == null || (actionEnumerator.Current != null && actionEnumerator.Current.Name == actionName))
                {
                    actionEnumerator.MoveNext();
                    if (actionEnumerator.Current != null)
                        performer.PerformAction(actionEnumerator.Current);
                    else
                    {
                        performer.LogLine("Stop macro " + this.Name);
                        performer.ClearActionPerformed();
                        if (this.Performed != null) this.Performed();
                    }
                }
            };

            // Subscribing before the first handle(null) call means a report raised while the first
            // action is still being performed is already handled.
            performer.ActionPerformed += handle;
            performer.LogLine("Start macro " + this.Name);
            handle(null);
        }
    }
}
