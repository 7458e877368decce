namespace HelpDesk.JitbitCRM {
    using System.Web.Services;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.2001.0")]
    public delegate void GetCompaniesListCompletedEventHandler(object sender, GetCompaniesListCompletedEventArgs e);
}
