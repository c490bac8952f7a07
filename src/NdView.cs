/*
 * Plain data holders with no logic. NdView carries titles, labels, chosen values, option lists,
 * block and pending details and totals. NdOpt describes one selectable entry in those lists, and
 * NdTotal one entry in Totals. Every string starts empty and every collection starts empty, so a
 * reader needs no null checks apart from NdView.Sub.
 */
using System.Collections.Generic;

namespace Ixvanor
{
    /// <summary>
    /// One entry type shared by Kinds, RealModels, Android, NetCards, Types, Protocols,
    /// PlanOptions, the Countries lists and Sub.
    /// </summary>
    public sealed class NdOpt
    {
        public bool Locked;
        public bool Off;
        public bool NoteOn;
        public bool HasPhys;
        public bool PhysOff;
        public string Value = "";
        public string Label = "";
        public string Sub = "";
        public string Price = "";
        public string Unit = "";
        public string Note = "";
        public string Url = "";
        public string List = "";
        public string Tz = "";
        public string PhysPrice = "";
        public string PhysUnit = "";
        /// <summary>
        /// A plain string list kept per entry, separate from NdView's Android list of NdOpt
        /// entries.
        /// </summary>
        public List<string> Android = new();
    }

    public sealed class NdTotal
    {
        public bool Short;
        public bool Disabled;
        public bool Pay;
        public string Label = "";
        public string Value = "";
        public string Unit = "";
        public string Button = "";
    }

    public sealed class NdView
    {
        public bool Ok;
        public bool Blocked;
        /// <summary>
        /// The only nullable member; it stays null unless set.
        /// </summary>
        public NdOpt? Sub;
        public bool PendingOk;
        public string Title = "";
        public Dictionary<string, string> T = new();
        public string BlockTitle = "";
        public string BlockText = "";
        public string BlockBtn = "";
        public string BlockUrl = "";
        public List<NdOpt> Kinds = new();
        public List<NdOpt> RealModels = new();
        public List<NdOpt> Android = new();
        public List<NdOpt> NetCards = new();
        public List<NdOpt> Types = new();
        public List<NdOpt> Protocols = new();
        public List<NdOpt> PlanOptions = new();
        /// <summary>
        /// Maps each key to its own list of entries; what the keys are is not set here.
        /// </summary>
        public Dictionary<string, List<NdOpt>> Countries = new();
        public string NameLabel = "";
        public string NamePh = "";
        public string AndroidLabel = "";
        public string AndroidValue = "";
        public string NetLabel = "";
        public string NetValue = "";
        public string TypeLabel = "";
        public string TypeValue = "";
        public string CountryLabel = "";
        public string CountryValue = "";
        public string ProtoLabel = "";
        public string ProxyLabel = "";
        public string ProxyPh = "";
        public string ProxyFormats = "";
        public string Region = "";
        public string PlanLabel = "";
        public string PlanMode = "";
        public string PlanValue = "";
        public string ActionLabel = "";
        public string ActionUrl = "";
        public string CreateLabel = "";
        /// <summary>
        /// Stays 34 unless set.
        /// </summary>
        public int NameMax = 34;
        /// <summary>
        /// Keyed by string; an absent key simply has no NdTotal.
        /// </summary>
        public Dictionary<string, NdTotal> Totals = new();
        public string PendingNotice = "";
    }
}
