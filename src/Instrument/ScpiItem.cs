/*
 * Builds a tree of SCPI command names, in which each node keeps its children keyed by name and an
 * optional delegate to run. Add attaches a child unless a node of that name already exists
 * anywhere below. Find walks a colon-separated name path one part at a time, and falls back to
 * abbreviation matching through FindPartial. A node's RequiredName is the leading run of
 * non-lowercase characters in its name, which is the short form any abbreviation must contain.
 */
using System;
using System.Collections.Generic;
using ETS.Base.Extensions;
using ETS.Extensions;

namespace SolsaRel.Instrument
{
    public class ScpiItem
    {
        /// <summary>
        /// Keyed by the name exactly as given, while all lookups ignore case.
        /// </summary>
        public Dictionary<string, ScpiItem> ScpiItems { get; set; } = new Dictionary<string, ScpiItem>();
        private string _name = "";

        public ScpiItem() { }
        public ScpiItem(string name, SimpleCommandDelegate del, bool async)
        {
            IsAsynchronousCommand = async;
            Name = name;
            CommandDelegate = del;
            // Computed once here, so changing Name later does not update it.
            RequiredName = TrimLowerCase(Name);
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string RequiredName
        {
            get; set;
        }

        public SimpleCommandDelegate CommandDelegate { get; set; }

        public bool IsAsynchronousCommand { get; set; }

        #region Behaviors
        /// <summary>
        /// Returns false only when no delegate was given. Otherwise the delegate's Execute runs
        /// with the command item as its parameter.
        /// </summary>
        internal bool Execute(ScpiCommandItem ci)
        {
            if (CommandDelegate == null)
            {
                return false;
            }
            CommandDelegate.Execute(ci);
            return true;
        }
        public bool IsValidCommand(string command)
        {
            command = command.ToLower();
            var reqName = RequiredName;
            return false;
        }

        public ScpiItem Add(string command, SimpleCommandDelegate del)
        {
            return Add(command, del, false);
        }
        public ScpiItem AddAsync(string command, SimpleCommandDelegate del)
        {
            return Add(command, del, true);
        }

        ScpiItem Add(string command, SimpleCommandDelegate del, bool async)
        {
            // FindChild searches the whole subtree, so a matching name at any depth is returned
            // instead, and the new delegate and async flag are discarded. This also keeps
            // ScpiItems.Add from meeting a key that differs only in case.
            ScpiItem item = FindChild(command, false);
            if (item.IsNotNull())
            {
                return item;
            }
            item = new ScpiItem(command, del, async);
            ScpiItems.Add(command, item);
            return item;
        }

        public ScpiItem Find(string name, bool deep)
        {
            // A name that matches this node itself, ignoring case, returns this node before any
            // child is searched.
            if (Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }
            return FindChild(name, deep);
        }

        ScpiItem FindChild(string name, bool deep)
        {
            // Children are searched depth first in dictionary order, and the first match wins.
            foreach (var item in ScpiItems.Values)
            {
                var scpiItem = item.Find(name, deep);
                if (scpiItem != null)
                {
                    return scpiItem;
                }
            }
            return null;
        }

        ScpiItem FindPartial(string name, bool deep)
        {
            // A null name returns null rather than throwing in the comparisons below.
            if (name == null)
            {
                return null;
            }
            if (Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }
            // An abbreviation matches when it is a prefix of Name and contains the whole
            // RequiredName. With "MEASure", "meas" and "measu" match, while "mea" and "measx" do
            // not.
            if (Name.StartsWith(name, StringComparison.OrdinalIgnoreCase) && RequiredName.IsValid() && name.StartsWith(RequiredName, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }
            return FindChildPartial(name, deep);
        }
        ScpiItem FindChildPartial(string name, bool deep)
        {
            foreach (var item in ScpiItems.Values)
            {
                var scpiItem = item.FindPartial(name, deep);
                if (scpiItem.IsNotNull())
                {
                    return scpiItem;
                }
            }
            return null;
        }

        public ScpiItem Find(string[] names, bool deep, bool partial)
        {
            ScpiItem theScpiItem = this;
            foreach (var name in names)
            {
                // Each part is searched from the node matched so far, including that node itself.
                // Exact matching is tried first, and partial matching only when it is enabled.
                var newItem = theScpiItem.Find(name, deep);
                if (newItem.IsNotNull())
                {
                    theScpiItem = newItem;
                }
                else
                {
                    if (partial)
                    {
                        if (newItem.IsNull())
                        {
                            newItem = theScpiItem.FindPartial(name, true);
                        }
                        if (newItem.IsNotNull())
                        {
                            theScpiItem = newItem;
                            continue;
                        }
                    }
                    // Any unmatched part fails the whole path; an empty names array returns this
                    // node.
                    return null;
                }
            }
            return theScpiItem;
        }

        /// <summary>
        /// Stops at the first lowercase character, and digits and symbols are kept. "MEASure" gives
        /// "MEAS", "*IDN" keeps all four characters, and "volt" gives an empty string.
        /// </summary>
        private string TrimLowerCase(string input)
        {
            string prefix = "";
            foreach (char c in input)
            {
                if (char.IsLower(c))
                {
                    break;
                }
                prefix = prefix + c;
            }
            return prefix;
        }
        #endregion Behaviors
    }
}
