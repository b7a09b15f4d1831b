using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.DataSourcesObject.Provider;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel
{
    [System.Diagnostics.DebuggerDisplay("Variable {_name} -> {_type} ")]
    public class PlcHandlerVariable : IVariable
    {
        #region private_members
        /// <summary>
        /// name of the variable
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// type of the variable
        /// </summary>
        private IDataType _type;
        /// <summary>
        /// Until set otherwise, a variable allows both reading and writing.
        /// </summary>
        private BrowseAccess _access = BrowseAccess.BRA_READ | BrowseAccess.BRA_WRITE;

        /// <summary>
        /// Only the keys are used. Names match regardless of case, e.g. "G_DIALARMSTORAGECOUNTER"
        /// counts as present.
        /// </summary>
        private static Dictionary<string, object> s_htVariablesToAddImplicitly;

        static PlcHandlerVariable()
        {
            s_htVariablesToAddImplicitly = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            s_htVariablesToAddImplicitly.Add("g_diAlarmStateTransitionCounter", null);
            s_htVariablesToAddImplicitly.Add("g_diAlarmStorageCounter", null);
        }
        #endregion

        #region construction
        /// <param name="name">name of the variable</param>
        public PlcHandlerVariable(string name)
		{
			this._name = name;
		}

        #endregion

        #region public_properties

        #region Name
        /// <summary>
        /// Gets the variable name
        /// Is <tt>readonly</tt> --> New instance needed for new name!
        /// </summary>
        /// <value>Gets the variable name</value>
        public string Name
        {
			get
			{
				return this._name;
			}
		}
        #endregion

        #region Type
        /// <summary>
        /// Sets/Gets the IDataType of the variable
        /// </summary>
        /// <value>Gets the IDataType of the variable</value>
        /// <remarks>A value must be set, to use a variable</remarks>
        /// <exception cref="ArgumentNullException">if attempt is made to set the type to null</exception>
        public IDataType Type
        {
			get
			{
				return this._type;
			}
			// Null is rejected, so once a type has been set it stays non-null.
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("Type");
				}
				this._type = value;
			}
		}
		#endregion

        public BrowseAccess MaximalAccess
        {
            get
            {
                return this._access;
            }
            set
            {
                this._access = value;
            }
        }

		/// <summary>
		/// True only for the fixed names registered in the static constructor, compared ignoring
		/// case.
		/// </summary>
		public bool ImplicitlyAdded
		{
			get
			{
				return s_htVariablesToAddImplicitly.ContainsKey(_name);
			}
		}
		#endregion
	}
}
