// Stand-in for the VPN service's backend, for local runs and tests; not the real service.
using BeldaRo.Common.Client;

namespace BackendServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The app with its routes and VPN peer; every setting comes from configuration, all state from its Store.</summary>
    public static WebApplication Build(string[] args)
    {
        // appsettings.json is looked up next to the assembly, so the app finds it from any working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddSingleton<Store>();
        builder.Services.AddHostedService<VpnPeer>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<Store>();

        app.MapGet("generate_204", () => Results.NoContent());
        app.MapGet("minversion", () => new MinVersionResponse { Success = true, Result = store.MinApiVersion });
        app.MapPost("v1/user", (CreateUserBody b) => store.SignIn(b.DeviceId));
        app.MapGet("billing/{provider}/{planId:int}/{periodId:int}", (string provider, int planId, int periodId) =>
            Results.Text($"Billing stand-in ({provider}) for plan {planId}, period {periodId}: nothing is charged and nothing is marked paid.", "text/plain"));

        var api = app.MapGroup("v1").AddEndpointFilter(async (ctx, next) =>
        {
            var session = store.Authenticate(ctx.HttpContext.Request.Headers.Authorization.ToString());
            if (session == null) return Results.Unauthorized();
            ctx.HttpContext.Items[typeof(Session)] = session;
            return await next(ctx);
        });
        static Session Caller(HttpContext c) => (Session)c.Items[typeof(Session)];
        string Link(HttpRequest r, string provider, int planId, int periodId) =>
            store.IsPeriodOf(planId, periodId) ? $"{r.Scheme}://{r.Host}{r.PathBase}/billing/{provider}/{planId}/{periodId}" : null;
        const string UnknownPlan = "Unknown plan or period";

        api.MapGet("user", (HttpContext c) => new UserInfoResponse { Success = true, Result = store.Info(Caller(c).User) });
        api.MapGet("user/subscription", (HttpContext c) => new UserSubscriptionResponse { Success = true, Result = store.Info(Caller(c).User) });
        api.MapPost("user/send-verification-code", (SendVerificationCodeBody b) => store.SendCode(b.Email));
        api.MapPost("user/verify-email-code", (HttpContext c, VerifyEmailCodeBody b) => store.VerifyCode(Caller(c), b));
        api.MapGet("plan", () => new PlansResponse { Success = true, Result = store.Plans });
        api.MapGet("plan/periods", () => new PlanPeriodsResponse { Success = true, Result = store.Periods });
        api.MapGet("server/countries", () => new CountriesResponse { Success = true, Result = store.Countries.Select(c => new Country { Name = c.Name, IsoCode = c.IsoCode }).ToList() });
        api.MapGet("server/closest", (HttpContext c) =>
        {
            var (server, error, code) = store.Connect(Caller(c).User, null);
            return new ClosestServerResponse { Success = server != null, Result = server, Error = error, ErrorCode = code };
        });
        api.MapPost("server/country", (HttpContext c, CountryServerBody b) =>
        {
            var (server, error, code) = store.Connect(Caller(c).User, b.CountryIsoCode ?? "");
            return new CountryServerResponse { Success = server != null, Result = server, Error = error, ErrorCode = code };
        });
        api.MapPost("plan/paypal-subscription", (HttpRequest r, PayPalSubscriptionBody b) =>
        {
            var link = Link(r, "paypal", b.PlanId, b.PlanPeriodId);
            return new PayPalSubscriptionResponse { Success = link != null, Link = link, Error = link == null ? UnknownPlan : null };
        });
        api.MapPost("plan/nowpayments-invoice", (HttpRequest r, NowPaymentsInvoiceBody b) =>
        {
            var link = Link(r, "nowpayments", b.PlanId, b.PlanPeriodId);
            return new NowPaymentsInvoiceResponse { Success = link != null, Link = link, Error = link == null ? UnknownPlan : null };
        });
        return app;
    }
}
