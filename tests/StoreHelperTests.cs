/*
 * Every test starts a Store helper against the stub Store, mostly with stubs/catalog.json as its
 * catalog, and checks the reply to each request by its fields. The stub never sells or licenses
 * anything, so the expected answers are unpaid: a purchase is notPurchased, the licence is
 * inactive and has no add-ons. Failed requests answer ok false with an error code; the tests
 * expect "winrt" both for a stub failure and for a missing argument, "bad_cmd" for an unknown
 * command and "helper_exception" for an unparsable line.
 */
using System.Text.Json;
using Xunit;

public class StoreHelperTests
{
    static HelperProcess WithCatalog() => HelperProcess.Store(("STORE_STUB_CATALOG", HelperProcess.Stub("catalog.json")));

    /// <summary>
    /// Asserting the failure first makes a successful reply fail here, not on a missing error
    /// property.
    /// </summary>
    static string ErrorCode(JsonElement reply)
    {
        Assert.False(reply.GetProperty("ok").GetBoolean());
        return reply.GetProperty("error").GetProperty("code").GetString()!;
    }

    [Fact]
    public void Handshake_reports_the_package_identity()
    {
        using (var helper = HelperProcess.Store())
        {
            // HelperProcess blanks STORE_STUB_PACKAGE, so this helper is expected to report itself
            // unpackaged with a null pfn.
            var reply = helper.Send("{\"id\":1,\"cmd\":\"handshake\"}");
            Assert.False(reply.GetProperty("packaged").GetBoolean());
            Assert.Equal(JsonValueKind.Null, reply.GetProperty("pfn").ValueKind);
        }
        using (var helper = HelperProcess.Store(("STORE_STUB_PACKAGE", "Example.App_1.0.0.0_x64__abc")))
        {
            var reply = helper.Send("{\"id\":2,\"cmd\":\"handshake\"}");
            Assert.True(reply.GetProperty("packaged").GetBoolean());
            Assert.Equal("Example.App_1.0.0.0_x64__abc", reply.GetProperty("pfn").GetString());
        }
    }

    [Fact]
    public void GetProducts_answers_the_durable_products_with_their_fields()
    {
        using var helper = WithCatalog();
        var reply = helper.Send("{\"id\":3,\"cmd\":\"getProducts\"}");
        Assert.Equal(3, reply.GetProperty("id").GetInt32());
        var products = reply.GetProperty("products").EnumerateArray().ToList();
        // The stub keeps only products whose productKind was among the kinds asked for, so this
        // list depends on the requested kinds as well as on the catalog.
        Assert.Equal(new[] { "9NPRO0000001", "9NTHEME00002" }, products.Select(p => p.GetProperty("storeId").GetString()));
        var pro = products[0];
        Assert.Equal("pro", pro.GetProperty("inAppOfferToken").GetString());
        Assert.Equal("Pro features", pro.GetProperty("title").GetString());
        Assert.Equal("$4.99", pro.GetProperty("price").GetProperty("formatted").GetString());
        Assert.Equal("USD", pro.GetProperty("price").GetProperty("currency").GetString());
        // The stub never sets IsInUserCollection, so every product is expected outside the user's
        // collection.
        Assert.False(pro.GetProperty("inUserCollection").GetBoolean());
    }

    [Fact]
    public void GetProducts_reports_a_catalog_that_cannot_be_read_as_winrt()
    {
        // LoadCatalog's read throws inside the query, the stub returns it as ExtendedError, and
        // the helper is expected to report that as "winrt".
        using var helper = HelperProcess.Store(("STORE_STUB_CATALOG", HelperProcess.Stub("missing.json")));
        Assert.Equal("winrt", ErrorCode(helper.Send("{\"id\":4,\"cmd\":\"getProducts\"}")));
    }

    [Fact]
    public void Purchase_answers_not_purchased_and_needs_a_store_id()
    {
        using var helper = WithCatalog();
        var reply = helper.Send("{\"id\":5,\"cmd\":\"purchase\",\"storeId\":\"9NPRO0000001\"}");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("notPurchased", reply.GetProperty("status").GetString());
        Assert.Equal("winrt", ErrorCode(helper.Send("{\"id\":6,\"cmd\":\"purchase\"}")));
    }

    [Fact]
    public void GetLicenses_answers_unpaid()
    {
        using var helper = WithCatalog();
        var reply = helper.Send("{\"id\":7,\"cmd\":\"getLicenses\"}");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        // The stub's licence keeps the default false for IsActive and IsTrial and an empty add-on
        // dictionary.
        Assert.False(reply.GetProperty("isActive").GetBoolean());
        Assert.False(reply.GetProperty("isTrial").GetBoolean());
        Assert.Equal(0, reply.GetProperty("addons").GetArrayLength());
    }

    [Fact]
    public void CreateKey_answers_a_key_and_needs_a_publisher_user_id()
    {
        using var helper = WithCatalog();
        var reply = helper.Send("{\"id\":8,\"cmd\":\"createKey\",\"serviceTicket\":\"ticket\",\"publisherUserId\":\"user\"}");
        // The stub's key is a base64url header, a dot, base64url claims and a trailing dot, so it
        // is never empty for these inputs.
        Assert.False(string.IsNullOrEmpty(reply.GetProperty("key").GetString()));
        Assert.Equal("winrt", ErrorCode(helper.Send("{\"id\":9,\"cmd\":\"createKey\",\"serviceTicket\":\"ticket\"}")));
    }

    [Fact]
    public void GetUpdates_answers_each_version_and_whether_it_is_optional()
    {
        using var helper = WithCatalog();
        var updates = helper.Send("{\"id\":10,\"cmd\":\"getUpdates\"}").GetProperty("updates").EnumerateArray().ToList();
        Assert.Equal(new[] { "2.1.0.0", "2.0.5.0" }, updates.Select(u => u.GetProperty("version").GetString()));
        Assert.Equal(new[] { false, true }, updates.Select(u => u.GetProperty("isOptional").GetBoolean()));
    }

    [Fact]
    public void DownloadUpdates_reports_progress_before_its_reply_and_then_has_nothing_to_start()
    {
        using var helper = WithCatalog();
        helper.Write("{\"id\":11,\"cmd\":\"downloadUpdates\"}");
        // The stub reports (i + 1) / count after each package and runs only once the operation is
        // awaited; the test expects exactly one progress line, at 100, and it must arrive before
        // the reply.
        var progress = helper.Read();
        Assert.Equal("storeUpdateProgress", progress.GetProperty("event").GetString());
        Assert.Equal(100, progress.GetProperty("pct").GetInt32());
        var reply = helper.Read();
        Assert.Equal(11, reply.GetProperty("id").GetInt32());
        Assert.True(reply.GetProperty("started").GetBoolean());
        // The stub's context now records the catalog versions as installed and leaves them out of
        // later update lists, so a second download is expected to find nothing to start.
        Assert.False(helper.Send("{\"id\":12,\"cmd\":\"downloadUpdates\"}").GetProperty("started").GetBoolean());
    }

    [Fact]
    public void Main_skips_blank_lines_reports_bad_lines_and_exits_on_shutdown()
    {
        using var helper = HelperProcess.Store();
        // A blank line is expected to get no reply; if it got one, the next Read would take that
        // reply instead of id 13's.
        helper.Write("   ");
        var broken = helper.Send("{\"id\":13 \"cmd\"}");
        Assert.Equal(13, broken.GetProperty("id").GetInt32());
        Assert.Equal("helper_exception", ErrorCode(broken));
        Assert.Equal("bad_cmd", ErrorCode(helper.Send("{\"id\":14,\"cmd\":\"refund\"}")));
        helper.Write("{\"id\":15,\"cmd\":\"shutdown\"}");
        Assert.Equal(0, helper.WaitForExit());
    }
}
