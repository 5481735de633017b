<%@ Page Language="C#" %>
<%
    // The profiler's part for a few framework hooks inside this request's transaction: a timed
    // method (Code), a component, an error written through Trace, the public naming API, and the
    // debug logger.
    JalveRel.Hook.BreakDown.Code code = (JalveRel.Hook.BreakDown.Code)JalveRel.Hook.BreakDown.Code.Enter("Example.Checkout::Run", "", new object[0]);
    JalveRel.Hook.BreakDown.Code component = (JalveRel.Hook.BreakDown.Code)JalveRel.Hook.BreakDown.Component.Enter("Example.Inventory::Reserve", "", new object[0]);
    System.Threading.Thread.Sleep(20);
    if (component != null) component.Leave((object)null);
    JalveRel.Hook.Error.TraceContext.Enter("System.Web.TraceContext::Warn", "", new object[] { Trace, "checkout", "stock is low", new InvalidOperationException("reservation failed") });
    System.Threading.Thread.Sleep(10);
    if (code != null) code.Leave((object)null);
    JalveRel.Tool.JalverelAPI.SetActionName("Example", "checkout");
    JalveRel.Hook.Debug.Loger loger = (JalveRel.Hook.Debug.Loger)JalveRel.Hook.Debug.Loger.Enter("Example.Checkout::Done", "()", new object[] { Request.QueryString });
    loger.Leave((object)null);
    Response.Write("checked out");
%>
