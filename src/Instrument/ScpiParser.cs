/*
 * Parses semicolon-separated SCPI command text against the command tree that this parser roots,
 * and runs each command. Execute runs the commands one after another and stops at the first
 * failure; ExecutionHandler, when set, replaces each item's own delegate. Process instead tags
 * each command with a caller id, records known and unknown commands in ExecutionQueue, and reports
 * them through ExecutionHandler or UnknownCommand, while asynchronous commands run separately
 * through ThreadUtils.Run. SimpleCommandDelegate and ScpiDelegateCommand wrap actions as ICommand
 * objects for the tree.
 */
using ETS.Base.VM;
using SolsaRel.Collection;
using ETS.Extensions;
using ETS.Base.Extensions;
using ETS.Base.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace SolsaRel.Instrument
{
    public class ScpiParser : ScpiItem
    {
        public ThreadSafeObservableCollection<ScpiCommandItem> ExecutionQueue =
            new ThreadSafeObservableCollection<ScpiCommandItem>();

        public ThreadSafeObservableCollection<ScpiCommandItem> ProcessedQueue =
            new ThreadSafeObservableCollection<ScpiCommandItem>();

        public ScpiParser()
        {
            _init();
        }

        private void _init()
        {
            ProcessedQueue.MaxItems = 1000;
        }

        public delegate bool CommandHandler(ScpiCommandItem sci);
        /// <summary>
        /// When set, this decides the outcome in ExecuteCommand, and the item's own delegate is not
        /// called.
        /// </summary>
        public event CommandHandler ExecutionHandler;
        /// <summary>
        /// Its return value becomes the result of ExecuteCommand for a command that matches no tree
        /// item.
        /// </summary>
        public event CommandHandler UnknownCommand;

        /// <summary>
        /// CommandList property
        /// </summary>
        public List<string> CommandList
        {
            get
            {
                return AppendChildNames(this);
            }
        }

        /// <summary>
        /// IsPause property
        /// </summary>
        public bool IsPause
        {
            get;
            internal set;
        }

        /// <summary>
        /// Recurses to the leaves and joins names with ':' from the top down; a parent whose Name
        /// fails IsValid, such as this root, adds no prefix. For SOURce containing VOLTage and
        /// CURRent, the list is "SOURce:VOLTage" and "SOURce:CURRent", and a node without children
        /// lists its own name.
        /// </summary>
        private List<string> AppendChildNames(ScpiItem scpiItem)
        {
            var list = new List<string>();
            foreach (var kvp in scpiItem.ScpiItems)
            {
                foreach (var childName in AppendChildNames(kvp.Value))
                {
                    var name = childName;
                    if (scpiItem.Name.IsValid())
                    {
                        name = scpiItem.Name + ":" + childName;
                    }
                    list.Add(name);
                }
            }
            if (list.Count == 0)
            {
                list.Add(scpiItem.Name);
            }
            return list;
        }

        internal bool Execute(string command)
        {
            try
            {
                var cmds = command.Split(';');
                // Commands run in order, and the first one that returns false stops the rest: in
                // "A;B;C" with B failing, C never runs.
                foreach (var cmd in cmds)
                {
                    // Blank pieces, as after a trailing ';', are no commands.
                    if (!cmd.IsValid())
                    {
                        continue;
                    }
                    if (!ExecuteCommand(cmd))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        internal bool ExecuteCommand(string commandString)
        {
            try
            {
                var commandItem = Parse(commandString);
                // An unknown command returns whatever UnknownCommand returns, or false when no
                // handler is attached.
                if (!commandItem.IsValid)
                {
                    return OnUnknownCommand(commandItem);
                }
                if (ExecutionHandler.IsNotNull())
                {
                    return ExecutionHandler(commandItem);
                }
                return commandItem.ScpiItem.Execute(commandItem);
            }
            catch (Exception ex)
            {
                // Any exception from parsing or execution ends as a false result.
                ex.Noop();
            }
            return false;
        }

        ScpiCommandItem Parse(string commandString)
        {
            try
            {
                List<string> commandParams;
                ScpiItem scpiItem;
                bool isQuery;
                // The bool result is not checked. A failed or unmatched parse leaves scpiItem
                // null, which makes the item invalid.
                Parse(commandString, out scpiItem, out commandParams, out isQuery);
                var commandItem = new ScpiCommandItem(null, commandString, scpiItem, commandParams, isQuery);
                return commandItem;
            }
            catch (Exception e1)
            {
                // The rethrown exception keeps only the original message.
                throw new Exception("ScpiCommandItem.Parse - parser exception (" + e1.Message + ")");
            }
        }

        /// <summary>
        /// The first parameter is the command name itself. A query mark on the last name part marks
        /// a query and is left out of the lookup.
        /// </summary>
        public bool Parse(string commandString, out ScpiItem scpiItem, out List<string> commandParams, out bool isQuery)
        {
            scpiItem = null;
            commandParams = null;
            isQuery = false;

            // A command containing ';' is rejected with null outputs; the callers split on ';'
            // first.
            if (commandString.Contains(';'))
            {
                return false;
            }
            // Splitting on single spaces keeps empty entries, so "VOLT  5" gives the parameters
            // "VOLT", "" and "5".
            var words = commandString.Trim().Split(' ');
            var commandName = words[0];
            commandParams = new List<string>();
            foreach (var str in words)
            {
                commandParams.Add(str);
            }
            var nameParts = commandName.Split(':');
            if (nameParts.IsEmpty())
            {
                return false;
            }
            // For "SOUR:VOLT? 5", nameParts is "SOUR" and "VOLT?", so isQuery becomes true and the
            // lookup uses "SOUR" then "VOLT".
            isQuery = nameParts[nameParts.Length - 1].Contains('?');
            nameParts[nameParts.Length - 1] = nameParts[nameParts.Length - 1].TrimEnd('?');
            scpiItem = Find(nameParts, true, true);
            // True means parsing ran, not that a command matched; scpiItem is null when the path
            // is unknown.
            return true;
        }

        internal bool Process(object id, string command)
        {
            try
            {
                var cmds = command.Split(';');
                foreach (var cmd in cmds)
                {
                    if (!cmd.IsValid())
                    {
                        continue;
                    }
                    // Parse throws on failure, which ends the whole call with false and skips the
                    // remaining commands.
                    var commandItem = Parse(cmd);
                    if (commandItem.IsNull())
                    {
                        continue;
                    }
                    commandItem.ID = id;
                    if (!commandItem.IsValid)
                    {
                        // Unknown commands are queued before UnknownCommand is raised, so handlers
                        // find them in ExecutionQueue.
                        AddToExecutionQueue(commandItem);
                        OnUnknownCommand(commandItem);
                    }
                    else if (commandItem.IsAsynchronousCommand)
                    {
                        // Asynchronous commands are neither queued nor passed to ExecutionHandler;
                        // their own delegate runs through ThreadUtils.Run.
                        ThreadUtils.Run(() =>
                        {
                            commandItem.Execute(commandItem);
                        });
                    }
                    else
                    {
                        AddToExecutionQueue(commandItem);
                        // Handler return values are ignored here; Process returns true whenever no
                        // exception occurred.
                        OnExecutionHandler(commandItem);
                    }
                }
            }
            catch (Exception e1)
            {
                e1.IsNotNull();
                return false;
            }
            return true;
        }

        private ScpiCommandItem AddToExecutionQueue(ScpiCommandItem sci)
        {
            ExecutionQueue.Add(sci);
            return sci;
        }

        private bool OnUnknownCommand(ScpiCommandItem sci)
        {
            // Returns false when no handler is attached.
            if (this.UnknownCommand.IsNotNull() && UnknownCommand(sci))
            {
                return true;
            }
            return false;
        }

        private bool OnExecutionHandler(ScpiCommandItem sci)
        {
            if (ExecutionHandler.IsNotNull() && ExecutionHandler(sci))
            {
                return true;
            }
            return false;
        }

        internal void ClearQueues()
        {
            ExecutionQueue.Clear();
            ProcessedQueue.Clear();
        }
    }

    /// <summary>
    /// Wraps an Action as an ICommand that can always execute. The parameterless constructor sets
    /// no action, so Execute then throws NullReferenceException.
    /// </summary>
    public class SimpleCommandDelegate : ICommand
    {
        
        Action<object> _executeDelegate;

        public SimpleCommandDelegate() { }
        public SimpleCommandDelegate(Action<object> executeDelegate)
        {
            _executeDelegate = executeDelegate;
        }
        public void Execute(object parameter)
        {
            _executeDelegate(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }

    public class ScpiDelegateCommand : ICommand
    {
        ScpiCommandHandler _executeDelegate;

        public ScpiDelegateCommand() { }
        public ScpiDelegateCommand(ScpiCommandHandler executeDelegate)
        {
            _executeDelegate = executeDelegate;
        }
        /// <summary>
        /// Only this overload calls the handler, passing the command item along with the parameter.
        /// </summary>
        public void Execute(ScpiCommandItem ci, object parameter)
        {
            _executeDelegate(ci, parameter);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
        }
    }
}
