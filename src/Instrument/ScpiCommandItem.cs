/*
 * Records one parsed command: its raw text, the tree item it matched, its space-separated
 * parameters, whether it is a query, and the caller id used to route the reply. IsValid and
 * IsAsynchronousCommand are read from the matched item, and Execute runs that item's delegate.
 */
using ETS.Base.VM;
using ETS.Base.Extensions;
using System;
using System.Collections.Generic;

namespace SolsaRel.Instrument
{
    public class ScpiCommandItem
    {
        public ScpiCommandItem()
        {
        }

        public ScpiCommandItem(object id, string commandString, ScpiItem scpiItem, List<string> commandParams, bool isQuery)
        {
            ID = id;
            CommandString = commandString;
            ScpiItem = scpiItem;
            CommandParams = commandParams;
            IsQuery = isQuery;
            // Set to local time only by this constructor; the parameterless one leaves the default
            // DateTime.
            TimeStamp = DateTime.Now;
        }

        public DateTime TimeStamp
        {
            get;
            set;
        }

        /// <summary>
        /// id used to send back the response
        /// </summary>
        public object ID
        {
            get;
            set;
        }

        /// <summary>
        /// command string exactly as typed
        /// </summary>
        public string CommandString
        {
            get;
            set;
        }

        /// <summary>
        /// command item parsed
        /// </summary>
        public ScpiItem ScpiItem
        {
            get;
            set;
        }

        /// <summary>
        /// list of params strings
        /// </summary>
        public List<string> CommandParams
        {
            get;
            set;
        }

        /// <summary>
        /// result for this execution, if known
        /// </summary>
        public object Result
        {
            get;
            set;
        }

        public bool IsQuery
        {
            get;
            set;
        }

        public OutboundResponse Response { get; set; }

        public string ResponseString 
        { 
            get 
            {
                // An item without a Response yields an empty string instead of null.
                if (!Response.IsNotNull())
                {
                    return "";
                }
                return Response.Data;
            } 
        }

        public bool IsValid
        {
            get
            {
                return ScpiItem.IsNotNull();
            }
        }

        /// <summary>
        /// Reads through ScpiItem, so it throws NullReferenceException for an invalid item; Process
        /// checks IsValid first.
        /// </summary>
        public bool IsAsynchronousCommand 
        { 
            get 
            { 
                return ScpiItem.IsAsynchronousCommand; 
            } 
        }

        #region Behaviors
        /// <summary>
        /// The item passed in reaches the delegate as its parameter. The bool result of
        /// ScpiItem.Execute is dropped.
        /// </summary>
        internal void Execute(ScpiCommandItem sci)
        {
            ScpiItem.Execute(sci);
        }
        #endregion
    }
}
