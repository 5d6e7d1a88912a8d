#region Using Directives

using System;
using System.Data;
using System.Windows.Forms;

using Quavador.Libraries.Utilities.Controls;
using Quavador.Libraries.Utilities.Expression;

#endregion

namespace Quavador.Libraries.Utilities.Controls
{
    /// <summary>AfterRowSelectEventHandler delegate</summary>
    public delegate void AfterRowSelectEventHandler(object sender, DataRow SelectedRow);

    /// <summary>AfterSelectEventHandler delegate</summary>
    public delegate void AfterSelectEventHandler();

    /// <summary>AfterItemSelecteventHandler delegate</summary>
    public delegate void AfterItemSelectEventHandler(object sender, Object item);
}
