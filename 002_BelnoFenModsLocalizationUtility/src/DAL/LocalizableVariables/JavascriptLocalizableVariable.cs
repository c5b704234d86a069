/*
 * Records one localizable call found in a script: its token, key, position, raw argument list and
 * the definition object that produced it. Connected variables are kept in a list that exists only
 * after the first AddConnectedVariable. IsPrimaryVariable and Comment are set from outside.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions;

namespace BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables
{
    public class JavascriptLocalizableVariable : BaseLocalizableVariable
    {
        /// <summary>
        /// Character offset of the call in the file body; the script definitions append it to a key
        /// when two calls share a line.
        /// </summary>
        public readonly int FilePosition;

        /// <summary>
        /// Raw argument texts with quotes or the $ prefix kept; the same list object the
        /// definition's Parse received.
        /// </summary>
        public readonly List<string> Parameters;

        public readonly BaseScriptEntryDefinition ScriptDefinition;

        public readonly string ShortName;

        public readonly string Token;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public JavascriptLocalizableVariable(
            string                     token,
            string                     key,
            int                        lineNumber,
            int                        filePosition,
            List<string>               parameters,
            bool                       isNeedExtraction,
            string                     shortName,
            BaseScriptEntryDefinition scriptDefinition)
            : base(key, lineNumber, isNeedExtraction)
        {
            this.Token            = token;
            this.FilePosition     = filePosition;
            this.Parameters       = parameters;
            this.ShortName        = shortName;
            this.ScriptDefinition = scriptDefinition;
        }

        private bool isPrimaryVariable;
        private bool hasConnectedVariables;

        public bool HasConnectedVariables
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.hasConnectedVariables; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this.hasConnectedVariables = value; }
        }

        public bool IsPrimaryVariable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.isPrimaryVariable; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.isPrimaryVariable = value; }
        }

        /// <summary>
        /// Creates the list on first use and raises HasConnectedVariables. The same variable can be
        /// added more than once, since nothing checks for duplicates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddConnectedVariable(JavascriptLocalizableVariable variable)
        {
            this.HasConnectedVariables = true;
            if (this.ConnectedVariables != null)
            {
                this.ConnectedVariables.Add(variable);
            }
            else
            {
                this.ConnectedVariables = new List<JavascriptLocalizableVariable> { variable };
            }
        }
        #region Finals

        private List<JavascriptLocalizableVariable> connectedVariables;

        /// <summary>
        /// Null until AddConnectedVariable runs, so readers should test HasConnectedVariables or
        /// null first.
        /// </summary>
        public List<JavascriptLocalizableVariable> ConnectedVariables
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.connectedVariables; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { this.connectedVariables = value; }
        }

        private string comment;
        #endregion

        public string Comment
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.comment; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.comment = value; }
        }
    }
}
