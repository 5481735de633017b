<%@ Application Language="C#" %>
<script runat="server">
    // Plays the native profiler's part: the profiler hands every HttpApplication to the agent
    // when it is initialised, and tells the agent when the application ends.
    public override void Init()
    {
        base.Init();
        JalveRel.Hook.App.HttpBegin.Enter("System.Web.HttpApplication::InitInternal", "", new object[] { this });
    }

    void Application_End(object sender, EventArgs e)
    {
        JalveRel.Hook.App.HttpEnd.Enter("System.Web.HttpApplicationFactory::Dispose", "", new object[] { this });
    }
</script>
