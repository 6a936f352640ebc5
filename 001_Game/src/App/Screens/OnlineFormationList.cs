/*
 * Serializable holder for a list of OnlineFormation entries, empty by default.
 */
using System;
using System.Collections.Generic;

namespace Game.App.Screens
{
[Serializable]
internal sealed class OnlineFormationList
{
    public List<OnlineFormation> formations = new List<OnlineFormation>();
}
}
