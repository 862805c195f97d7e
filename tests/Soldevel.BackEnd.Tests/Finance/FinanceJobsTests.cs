/*
 * Tests the finance screens by calling the hosted program over HTTP and reading the database
 * behind it. Each test signs in a Founder under its own user name, seeds rows straight through
 * LadaDbContext with InDbAsync, then calls endpoints and checks the JSON answers or the stored
 * rows. NewCustomer and NewOrder build the customer and order graphs that seeding needs. Post,
 * Search and ReadAsync shape the requests and read the answers. All tests in the class share one
 * ProgramHost and so one database, which is why every test's names, keywords and codes differ from
 * the others'.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Tests.Startup;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Tests.Finance;

/// <summary>
/// The finance screens through the real program on PostgreSQL: the reports and lists that run
/// through the finance stored procedures (written as PostgreSQL functions), and the rules mended
/// for issue 28. Orders come from the order screens, which are another part's: they are put in
/// the database here as those screens leave them.
/// </summary>
[Collection(ProgramCollection.Name)]
public class FinanceJobsTests : IClassFixture<ProgramHost>
{
    /// <summary>
    /// The one ProgramHost that xUnit gives every test of this class, so rows a test adds stay for
    /// the tests after it. The keyword searches and Assert.Single calls rely on each test's
    /// customer names, codes and user names appearing in no other test.
    /// </summary>
    private readonly ProgramHost _host;

    public FinanceJobsTests(ProgramHost host) => _host = host;

    /// <summary>
    /// Keeps only the client from HostedFounder.LogInAsync. Tests that need the Founder's user id
    /// look it up in the database by the same user name, or call HostedFounder.LogInAsync directly
    /// to get both.
    /// </summary>
    private async Task<HttpClient> LogInAsync(string userName) => (await HostedFounder.LogInAsync(_host, userName)).Client;

    /// <summary>
    /// Each call opens its own scope, so every call gets a fresh DbContext and nothing stays
    /// tracked between calls. The work only has to add rows; the save after it writes them.
    /// </summary>
    private async Task<T> InDbAsync<T>(Func<LadaDbContext, Task<T>> work)
    {
        using var scope = _host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        var result = await work(db);
        // This save is what gives generated ids to entities that were only added. For example, the
        // customer in the receivables test is added through its orders, and customer.Id is read
        // only after this line has run. When the work saves by itself to return an id, nothing is
        // left pending here.
        await db.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// The user name is the display name with spaces removed, lower-cased; "Khách Công Nợ AR"
    /// becomes "kháchcôngnợar". Every customer gets the same phone number. ManagerId is 0 unless
    /// given; the receivables test sets 770001 so that saleId=770001 selects its customer.
    /// </summary>
    internal static Customer NewCustomer(string name, int managerId = 0)
        => new() { FullName = name, UserName = name.Replace(" ", "").ToLowerInvariant(), PhoneNumber = "0912345678", ManagerId = managerId, CreatedTime = DateTimeOffset.Now };

    /// <summary>An order as the order screens leave it: its money row and its operation row share its id.</summary>
    internal static Order NewOrder(Customer customer, string code, OrderStatus status, Action<OrderFin> money)
    {
        // The money row is built first and handed to the callback, so each test sets only the
        // OrderFin fields its case needs and leaves the rest at their defaults.
        var fin = new OrderFin { CreatedTime = DateTimeOffset.Now };
        money(fin);
        // The order gets one Source and one Destination address and an OrderOps row carrying the
        // status. The customer goes in as a navigation, so the customer row is saved with the
        // order.
        return new Order
        {
            Code = code, Customer = customer, CreatedTime = DateTimeOffset.Now, OrderFin = fin,
            OrderOps = new OrderOps { Status = status, CreatedTime = DateTimeOffset.Now },
            Addresses = [new OrderAddress { AddressType = AddressType.Source, Name = "Người gửi", PhoneNumber1 = "0900000001", Address1 = "Kho A" },
                         new OrderAddress { AddressType = AddressType.Destination, Name = "Người nhận", PhoneNumber1 = "0900000002", Address1 = "Số 1 Lê Lợi" }]
        };
    }

    /// <summary>The screens send member names as declared; PredicateObject's keys are read by exact name.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions AsDeclared = new();

    /// <summary>
    /// PostAsJsonAsync without options serializes with the web defaults, which write camelCase
    /// names. Passing AsDeclared keeps the PascalCase names such as PredicateObject, Keyword and
    /// CustomerId that the screens send.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string url, object body) => client.PostAsJsonAsync(url, body, AsDeclared);

    /// <summary>
    /// The search envelope asks for the first page of ten rows, with no sort. A search is narrowed
    /// only by the fields of the given predicate, so tests that pass an empty predicate then pick
    /// their row out of those ten by description or id.
    /// </summary>
    private static object Search(object predicate) => new { Pagination = new { Start = 0, Number = 10 }, Sort = new { }, Search = new { PredicateObject = predicate } };

    /// <summary>
    /// Parses a response body into a JToken through the shared helper, so every test reads answers
    /// the same way.
    /// </summary>
    private static Task<JToken> ReadAsync(HttpResponseMessage response) => HostedFounder.ReadAsync(response);

    [Fact]
    public async Task Customer_receivables_and_COD_debt_come_from_the_customers_orders()
    {
        // Sale id 770001 is used as the customer's manager, so the summary asked for by saleId
        // counts only this customer's orders.
        var client = await LogInAsync("fin_ar");
        var customer = NewCustomer("Khách Công Nợ AR", managerId: 770001);
        await InDbAsync(db =>
        {
            // AR-1 (New) carries a 30,000 transfer fee at the Debt stage and AR-2 (Delivered) a
            // 50,000 fee at the Debt stage. AR-3 has no debt stage and only COD collected: 500,000
            // with a 20,000 fee.
            db.AddRange(
                NewOrder(customer, "AR-1", OrderStatus.New, f => { f.TransferFee = 30_000; f.TransferFeeStage = OrderFeeStage.Debt; }),
                NewOrder(customer, "AR-2", OrderStatus.Delivered, f => { f.Fee = 50_000; f.TransferFeeStage = OrderFeeStage.Debt; }),
                NewOrder(customer, "AR-3", OrderStatus.Delivering, f => { f.CollectAmount = 500_000; f.Fee = 20_000; f.CodStage = OrderCodStage.Collected; }));
            return Task.FromResult(0);
        });

        var summary = await ReadAsync(await client.GetAsync("/api/FinanceReport/CustomerAr?saleId=770001"));
        // The expected figures come from AR-1 and AR-2 only. That gives 80,000 in debt over 2
        // orders, split into 30,000 pending (AR-1 is not yet delivered) and 50,000 delivered.
        Assert.Equal((80_000m, 2, 30_000m, 50_000m), ((decimal)summary["TotalCustomerDebt"]!, (int)summary["TotalDebtOrderCount"]!, (decimal)summary["PendingDebt"]!, (decimal)summary["DeliveredDebt"]!));

        var ar = await ReadAsync(await Post(client, "/api/FinanceReport/CustomerAr/Search", Search(new { Keyword = "Công Nợ AR" })));
        var row = Assert.Single(ar["Items"]!);
        // customer.Id is known here because InDbAsync saved the order graph that carried the
        // customer.
        Assert.Equal((customer.Id, 80_000m, 2), ((int)row["CustomerId"]!, (decimal)row["TotalDebt"]!, (int)row["OrderCount"]!));

        var cod = await ReadAsync(await Post(client, "/api/FinanceReport/CodDebtByCustomer/Search", Search(new { Keyword = "Công Nợ AR" })));
        // The expected 480,000 is AR-3's 500,000 collected less its 20,000 fee. The debt-stage
        // fees of AR-1 and AR-2 are not part of it.
        Assert.Equal(480_000m, (decimal)Assert.Single(cod["Items"]!)["NetDebt"]!);

        var export = await ReadAsync(await client.GetAsync($"/api/FinanceReport/CustomerAr/Export/{customer.Id}"));
        // The export lists the same two debt orders, AR-1 and AR-2, that the summary counted.
        Assert.Equal(2, (int)export["TotalRecords"]!);
    }

    /// <summary>
    /// The overview and a customer's reconcilable orders feed a slip; the slip starts pending, so a
    /// payout slip can be approved, and completed once the wallet its refusal left is funded; the
    /// dashboard then counts a completed slip.
    /// </summary>
    [Fact]
    public async Task Reconcilable_orders_feed_a_slip_that_is_approved()
    {
        var client = await LogInAsync("fin_rec");
        var customer = NewCustomer("Khách Đối Soát RC");
        var orders = await InDbAsync(db =>
        {
            // RC-1 holds 300,000 COD with its fee paid at the source, and RC-2 a 40,000 fee paid
            // by transfer. Both are delivered, so both are waiting to be reconciled.
            var list = new[]
            {
                NewOrder(customer, "RC-1", OrderStatus.Delivered, f => { f.CollectAmount = 300_000; f.PayFeeType = PayFeeType.Source; f.CodStage = OrderCodStage.Collected; }),
                NewOrder(customer, "RC-2", OrderStatus.Delivered, f => { f.Fee = 40_000; f.PayFeeType = PayFeeType.Transfer; })
            };
            db.AddRange(list);
            return Task.FromResult(list);
        });

        var overview = await ReadAsync(await Post(client, "/api/CustomerReconciliationSlip/GetCustomersOverview", Search(new { Keyword = "Đối Soát RC" })));
        var row = Assert.Single(overview["Items"]!);
        // The estimated net is 300,000 − 40,000 = 260,000: the COD that is owed out, less the
        // transfer fee that is owed in.
        Assert.Equal((2, 300_000m, 40_000m, 260_000m), ((int)row["PendingOrderCount"]!, (decimal)row["TotalCodAmount"]!, (decimal)row["TotalTransferFee"]!, (decimal)row["EstimatedNetAmount"]!));

        var reconcilable = (JArray)await ReadAsync(await client.GetAsync($"/api/CustomerReconciliationSlip/GetReconciliableOrders?customerId={customer.Id}"));
        // Each order's NetAmount carries its own sign: RC-1 pays out 300,000 and RC-2 takes back
        // 40,000. The sum of the two is the 260,000 above.
        Assert.Equal(new[] { 300_000m, -40_000m }, reconcilable.Select(o => (decimal)o["NetAmount"]!));

        // The dashboard total is read before the slip is made, because other tests' rows are in it
        // too. Only the change it undergoes is checked.
        var receivables = (decimal)(await ReadAsync(await client.GetAsync("/api/FinanceDashboard/summary")))["receivableTotal"]!;
        var form = new MultipartFormDataContent { { new StringContent(customer.Id.ToString()), "CustomerId" } };
        // Repeating the "OrderIds" part once per order sends the form field as a list of ids.
        foreach (var order in reconcilable)
            form.Add(new StringContent((string)order["OrderId"]!), "OrderIds");
        var slipId = (int)(await ReadAsync(await client.PostAsync("/api/CustomerReconciliationSlip/Create", form)))["Id"]!;
        // Once the slip holds both orders, the customer has nothing left to reconcile and drops
        // out of the overview.
        Assert.Empty((await ReadAsync(await Post(client, "/api/CustomerReconciliationSlip/GetCustomersOverview", Search(new { Keyword = "Đối Soát RC" }))))["Items"]!);
        // Making the slip lowers the receivables by the slip's net of 260,000.
        Assert.Equal(receivables - 260_000m, (decimal)(await ReadAsync(await client.GetAsync("/api/FinanceDashboard/summary")))["receivableTotal"]!);

        // Approving takes no body, so null content is sent with the PUT.
        await ReadAsync(await client.PutAsync($"/api/CustomerReconciliationSlip/Approve/{slipId}", null));
        var slip = await ReadAsync(await client.GetAsync($"/api/CustomerReconciliationSlip/GetById/{slipId}"));
        Assert.Equal(260_000m, (decimal)slip["Slip"]!["FinalAmount"]!);
        Assert.Equal((int)CustomerReconciliationSlipStatus.Approved, (int)slip["Slip"]!["Status"]!);
        // CanComplete is already true while the completer's wallet is empty. The refusal comes
        // only when Complete is actually called.
        Assert.True((bool)slip["CanComplete"]!);

        // A payout is paid from the wallet of whoever completes it: refused while it is empty, the
        // wallet stays, the Founder funds it and the payout goes through.
        Assert.False((await Post(client, "/api/CustomerReconciliationSlip/Complete", new { Id = slipId })).IsSuccessStatusCode);
        // The wallet is looked up by the Founder's user name with the PersonalWallet type.
        // Assert.Single checks that there is exactly one such wallet after the refused payout.
        var wallet = Assert.Single((await ReadAsync(await Post(client, "/api/Wallet/Search", Search(new { Keyword = "fin_rec", WalletType = (int)WalletType.PersonalWallet }))))["Items"]!);
        // DesiredBalance of 500,000 covers the 260,000 payout.
        await ReadAsync(await Post(client, $"/api/Wallet/BalanceAdjustment/{wallet["Id"]}", new { DesiredBalance = 500_000m, Reason = "Nạp quỹ RC" }));
        await ReadAsync(await Post(client, "/api/CustomerReconciliationSlip/Complete", new { Id = slipId }));
        slip = await ReadAsync(await client.GetAsync($"/api/CustomerReconciliationSlip/GetById/{slipId}"));
        Assert.Equal((int)CustomerReconciliationSlipStatus.Completed, (int)slip["Slip"]!["Status"]!);
        // Only "more than zero" can be checked, since completed slips from other tests count on
        // the shared dashboard too.
        Assert.True((int)(await ReadAsync(await client.GetAsync("/api/FinanceDashboard/summary")))["completedSlipCount"]! > 0);
    }

    /// <summary>A collection slip approved with its proof image can then be completed, from its screen and by the call.</summary>
    [Fact]
    public async Task An_approved_collection_slip_is_completed()
    {
        var client = await LogInAsync("fin_col");
        var slipId = await InDbAsync(async db =>
        {
            // The slip is seeded straight into the Pending status with a proof image and an amount
            // of 80,000, which is how a collection slip comes off its screen. Unlike the payout
            // slip above, no wallet is funded before completing it.
            var slip = new CustomerReconciliationSlip { Code = "CR-CL-1", Customer = NewCustomer("Khách Thu Tiền CL"), Type = CustomerReconciliationSlipType.Collection, Status = CustomerReconciliationSlipStatus.Pending, ProofImageUrl = "proof/cl.webp", FinalAmount = 80_000, CreatedTime = DateTimeOffset.Now };
            db.Add(slip);
            await db.SaveChangesAsync();
            return slip.Id;
        });

        await ReadAsync(await client.PutAsync($"/api/CustomerReconciliationSlip/Approve/{slipId}", null));
        Assert.True((bool)(await ReadAsync(await client.GetAsync($"/api/CustomerReconciliationSlip/GetById/{slipId}")))["CanComplete"]!);
        await ReadAsync(await Post(client, "/api/CustomerReconciliationSlip/Complete", new { Id = slipId }));
        var slip = await ReadAsync(await client.GetAsync($"/api/CustomerReconciliationSlip/GetById/{slipId}"));
        Assert.Equal((int)CustomerReconciliationSlipStatus.Completed, (int)slip["Slip"]!["Status"]!);
    }

    /// <summary>The bill is made from the screen's uploaded image and approved by its TransferPaymentBillId.</summary>
    [Fact]
    public async Task Transferable_orders_feed_a_transfer_payment_bill_that_is_approved()
    {
        var client = await LogInAsync("fin_tpb");
        var customer = NewCustomer("Khách Chuyển Khoản TP");
        await InDbAsync(db =>
        {
            // TP-1 is still being delivered, its sender pays a 25,000 transfer fee, and that fee
            // is at the Debt stage. This is the one order the transfer bill will gather.
            db.Add(NewOrder(customer, "TP-1", OrderStatus.Delivering, f => { f.TransferFee = 25_000; f.PayFeeType = PayFeeType.Sender; f.TransferFeeStage = OrderFeeStage.Debt; }));
            return Task.FromResult(0);
        });

        var customers = await ReadAsync(await Post(client, "/api/TransferPaymentBill/SearchCustomersForTransferPayment", Search(new { Keyword = "Chuyển Khoản TP" })));
        var row = Assert.Single(customers["Items"]!);
        // One pending order of 25,000 gives an estimated net of 25,000.
        Assert.Equal((1, 25_000m), ((int)row["PendingOrderCount"]!, (decimal)row["EstimatedNetAmount"]!));

        var transferable = await ReadAsync(await client.GetAsync($"/api/TransferPaymentBill/GetTransferableOrdersByCustomer?customerId={customer.Id}"));
        var order = Assert.Single(transferable["Orders"]!);
        Assert.Equal(25_000m, (decimal)order["TransferFeeAmount"]!);

        // The bill's image upload is a real PNG file with the image/png content type.
        var image = new ByteArrayContent(Convert.FromBase64String(OnePixelPng));
        image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // TotalAmount 25000 matches the single order's transfer fee. The image goes in the "Files"
        // part, named bill.png.
        var form = new MultipartFormDataContent
        {
            { new StringContent(customer.Id.ToString()), "CustomerId" }, { new StringContent((string)order["OrderId"]!), "OrderIds" },
            { new StringContent("25000"), "TotalAmount" }, { new StringContent("CK tháng 3"), "Note" }, { new StringContent("VCB"), "TransferInfo" },
            { image, "Files", "bill.png" }
        };
        var created = await ReadAsync(await client.PostAsync("/api/TransferPaymentBill/Create", form));
        // The answer's Result is compared with the program's own Success value rather than with
        // the HTTP status alone.
        Assert.Equal((int)Lada.Framework.DTO.Result.Success, (int)created["Result"]!);
        var billId = (int)created["Id"]!;

        // Approval is keyed by TransferPaymentBillId, not Id, and the name must stay PascalCase,
        // which AsDeclared ensures.
        var approved = await ReadAsync(await Post(client, "/api/TransferPaymentBill/Approve", new { TransferPaymentBillId = billId }));
        Assert.True((int)approved["Result"]! == (int)Lada.Framework.DTO.Result.Success, approved.ToString());
        var bill = await ReadAsync(await client.GetAsync($"/api/TransferPaymentBill/GetById/{billId}"));
        Assert.Equal((int)TransferPaymentBillStatus.Approved, (int)bill["Status"]!);

        // The list export is made by the Excel service from the bills.
        Assert.Equal(1, (int)(await ReadAsync(await Post(client, "/api/TransferPaymentBill/ExportExcel", new { })))["TotalRecords"]!);
    }

    /// <summary>A payment refused for a short balance keeps the payer's expense wallet; the Founder's top-up, dated, funds it and the expense is paid.</summary>
    [Fact]
    public async Task An_expense_is_paid_once_the_wallet_its_refusal_left_is_topped_up()
    {
        var client = await LogInAsync("fin_pay");
        // The category's id is not taken from CreateOrUpdate's answer. It is found afterwards in
        // GetAll by its unique name.
        await ReadAsync(await Post(client, "/api/ExpenseCategory/CreateOrUpdate", new { Code = "PAY", Name = "Chi trả PAY" }));
        // The unique description is how the test finds its expense among the rows of an
        // empty-predicate search.
        var categoryId = (int)(await ReadAsync(await client.GetAsync("/api/ExpenseCategory/GetAll"))).First(c => (string?)c["Name"] == "Chi trả PAY")["Id"]!;
        await ReadAsync(await Post(client, "/api/Expense/CreateOrUpdate", new { Amount = 350_000m, ExpenseCategoryId = categoryId, Description = "Đổ dầu PAY", PaymentMethod = 1 }));
        // The expense id is read as a string because it is a Guid; the income test later parses
        // one with Guid.Parse.
        var expenseId = (string)(await ReadAsync(await Post(client, "/api/Expense/Search", Search(new { }))))["Items"]!.Single(e => (string?)e["Description"] == "Đổ dầu PAY")["Id"]!;
        await ReadAsync(await client.PostAsync($"/api/Expense/Approve/{expenseId}", null));
        // The first payment is refused with 400 because the payer has no funds yet. The refusal
        // leaves the Debit wallet in place, and the next lines search for that wallet.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, $"/api/Expense/MarkAsPaid/{expenseId}", new { Note = "" })).StatusCode);

        var walletId = (int)Assert.Single((await ReadAsync(await Post(client, "/api/Wallet/Search", Search(new { Keyword = "fin_pay", WalletType = (int)WalletType.Debit }))))["Items"]!)["Id"]!;
        // The wallet is set to 500,000 before paying 350,000.
        await ReadAsync(await Post(client, $"/api/Wallet/BalanceAdjustment/{walletId}", new { DesiredBalance = 500_000m, Reason = "Nạp quỹ PAY" }));
        await ReadAsync(await Post(client, $"/api/Expense/MarkAsPaid/{expenseId}", new { Note = "" }));

        var rows = (await ReadAsync(await Post(client, "/api/Wallet/GetTransactions", Search(new { WalletId = walletId }))))["Items"]!;
        // The test picks the row typed Income and expects a balance after it of 500,000 − 350,000
        // = 150,000.
        Assert.Equal(150_000m, (decimal)rows.Single(t => (int)t["TransactionType"]! == (int)TransactionType.Income)["BalanceAfterTransaction"]!);
        var topUp = rows.Single(t => (int)t["TransactionType"]! == (int)TransactionType.WalletAdjustment);
        // Only being dated within the last hour is checked, which rules out a default or stale
        // date on the top-up.
        Assert.True((DateTimeOffset)topUp["TransactionDate"]! > DateTimeOffset.Now.AddHours(-1), "the top-up is dated when it is made");
    }

    /// <summary>A paid expense is not approved again, so it can't be paid a second time.</summary>
    [Fact]
    public async Task A_paid_expense_is_not_approved_and_paid_again()
    {
        var client = await LogInAsync("fin_pay2");
        var founderId = await InDbAsync(db => db.Users.Where(u => u.UserName == "fin_pay2").Select(u => u.Id).SingleAsync());
        var walletId = await InDbAsync(async db =>
        {
            // The wallet is seeded with 1,000,000, so one payment of 300,000 leaves 700,000. A
            // second debit would leave 400,000 and fail the last check.
            var wallet = new Wallet { UserId = founderId, WalletType = WalletType.Debit, WalletStatus = WalletStatus.Active, Balance = 1_000_000, CreatedTime = DateTimeOffset.Now };
            db.Add(wallet);
            await db.SaveChangesAsync();
            return wallet.Id;
        });
        await ReadAsync(await Post(client, "/api/ExpenseCategory/CreateOrUpdate", new { Code = "PY2", Name = "Chi trả PY2" }));
        var categoryId = (int)(await ReadAsync(await client.GetAsync("/api/ExpenseCategory/GetAll"))).First(c => (string?)c["Name"] == "Chi trả PY2")["Id"]!;
        await ReadAsync(await Post(client, "/api/Expense/CreateOrUpdate", new { Amount = 300_000m, ExpenseCategoryId = categoryId, Description = "Sửa xe PY2", PaymentMethod = 1 }));
        var expenseId = (string)(await ReadAsync(await Post(client, "/api/Expense/Search", Search(new { }))))["Items"]!.Single(e => (string?)e["Description"] == "Sửa xe PY2")["Id"]!;
        await ReadAsync(await client.PostAsync($"/api/Expense/Approve/{expenseId}", null));
        await ReadAsync(await Post(client, $"/api/Expense/MarkAsPaid/{expenseId}", new { Note = "" }));

        // After payment, approving again and paying again are both refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/Expense/Approve/{expenseId}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, $"/api/Expense/MarkAsPaid/{expenseId}", new { Note = "" })).StatusCode);
        // The balance is read from the database, not from any screen, so it shows what the wallet
        // really lost: one debit of 300,000.
        Assert.Equal(700_000m, await InDbAsync(db => db.Set<Wallet>().Where(w => w.Id == walletId).Select(w => w.Balance).SingleAsync()));
    }

    /// <summary>An income received into the wallet keeps the amount the wallet was credited with.</summary>
    [Fact]
    public async Task A_received_income_keeps_the_amount_its_wallet_got()
    {
        var client = await LogInAsync("fin_inc");
        var founderId = await InDbAsync(db => db.Users.Where(u => u.UserName == "fin_inc").Select(u => u.Id).SingleAsync());
        // The personal wallet is seeded without a balance. Receiving the income is what gives it
        // its 90,000.
        await InDbAsync(db => { db.Add(new Wallet { UserId = founderId, WalletType = WalletType.PersonalWallet, WalletStatus = WalletStatus.Active, CreatedTime = DateTimeOffset.Now }); return Task.FromResult(0); });
        await ReadAsync(await Post(client, "/api/IncomeCategory/CreateOrUpdate", new { Name = "Thu khác IN" }));
        var categoryId = (int)(await ReadAsync(await client.GetAsync("/api/IncomeCategory/GetAll"))).First(c => (string?)c["Name"] == "Thu khác IN")["Id"]!;
        await ReadAsync(await Post(client, "/api/Income/CreateOrUpdate", new { Amount = 90_000m, IncomeCategoryId = categoryId, Description = "Bán phế liệu IN" }));
        var incomeId = (string)(await ReadAsync(await Post(client, "/api/Income/Search", Search(new { }))))["Items"]!.Single(i => (string?)i["Description"] == "Bán phế liệu IN")["Id"]!;
        await ReadAsync(await client.PostAsync($"/api/Income/Approve/{incomeId}", null));
        await ReadAsync(await Post(client, $"/api/Income/MarkAsReceived/{incomeId}", new { Note = "" }));

        // The edit asks for ten times the received amount. It must be refused with 400 and must
        // change nothing.
        var edit = await Post(client, "/api/Income/CreateOrUpdate", new { Id = incomeId, Amount = 900_000m, IncomeCategoryId = categoryId, Description = "Bán phế liệu IN" });
        Assert.Equal(HttpStatusCode.BadRequest, edit.StatusCode);
        var id = Guid.Parse(incomeId);
        // The income's amount and the wallet's balance are read together in one scope, after the
        // refused edit.
        var amounts = await InDbAsync(async db => (await db.Set<Income>().Where(i => i.Id == id).Select(i => i.Amount).SingleAsync(),
            await db.Set<Wallet>().Where(w => w.UserId == founderId).Select(w => w.Balance).SingleAsync()));
        // Both stay at 90,000: the income kept its amount and the wallet kept what it was
        // credited.
        Assert.Equal((90_000m, 90_000m), amounts);
    }

    [Fact]
    public async Task Cash_flow_inflows_and_the_income_expense_report_come_from_the_days_rows()
    {
        var client = await LogInAsync("fin_cash");
        // A fixed day at 10:00 UTC, with every row below stamped with it, so the one-day report
        // windows cover the rows exactly.
        var day = new DateTimeOffset(2026, 3, 10, 10, 0, 0, TimeSpan.Zero);
        var founderId = await InDbAsync(db => db.Users.Where(u => u.UserName == "fin_cash").Select(u => u.Id).SingleAsync());
        var wallet = await InDbAsync(db =>
        {
            var customer = NewCustomer("Khách Dòng Tiền CF");
            db.Add(NewOrder(customer, "CF-1", OrderStatus.Delivered, f =>
            {
                // The source fee and the COD are both dated on this day, so the cash-flow report
                // for this single day shows them as inflows.
                f.SourceFee = 15_000; f.SourceFeeCollectedTime = day;
                f.CollectAmount = 200_000; f.CodCollectedTime = day;
            }));
            var wallet = new Wallet { UserId = founderId, WalletType = WalletType.Cash, CreatedTime = day };
            var incomeCategory = new IncomeCategory { Name = "Thu cước CF", CreatedTime = day };
            var expenseCategory = new ExpenseCategory { Name = "Chi xăng CF", CreatedTime = day };
            // The Guid keys are set in code, so the transactions below can carry IncomeId and
            // ExpenseId before anything is saved.
            var income = new Income { Id = Guid.NewGuid(), Amount = 70_000, IncomeCategory = incomeCategory, CreatedTime = day };
            var expense = new Expense { Id = Guid.NewGuid(), Amount = 45_000, ExpenseCategory = expenseCategory, CreatedTime = day };
            db.AddRange(wallet, income, expense);
            // The transactions point at the wallet through its navigation, so the wallet's key is
            // filled in when the rows are saved.
            db.AddRange(
                new Transaction { Wallet = wallet, Amount = 70_000, IncomeId = income.Id, TransactionDirection = TransactionDirection.In, TransactionType = TransactionType.Income, TransactionDate = day, CreatedTime = day },
                new Transaction { Wallet = wallet, Amount = 45_000, ExpenseId = expense.Id, TransactionDirection = TransactionDirection.Out, TransactionType = TransactionType.Expense, TransactionDate = day, CreatedTime = day });
            return Task.FromResult(wallet);
        });

        var walletRows = await ReadAsync(await Post(client, "/api/Transaction/SearchWalletTransactions", Search(new { WalletId = wallet.Id })));
        // The amounts are sorted before comparing, so the check does not depend on the order in
        // which the screen lists the rows.
        Assert.Equal(new[] { 45_000m, 70_000m }, walletRows["Items"]!.Select(t => (decimal)t["Amount"]!).Order());

        var cash = await ReadAsync(await Post(client, "/api/FinanceReport/CashFlow", new { StartDate = day, EndDate = day, ViewMode = "daily" }));
        var inflows = cash["Inflows"]!.ToDictionary(l => (string)l["Category"]!, l => (decimal)l["TotalAmount"]!);
        // The inflow categories are keyed "Fee" and "COD": the 15,000 source fee and the 200,000
        // COD.
        Assert.Equal(15_000m, inflows["Fee"]);
        Assert.Equal(200_000m, inflows["COD"]);

        // The window runs from midnight to 23:59:59 of the seeded day, since ToDate is taken as an
        // instant and one second is removed from the next midnight.
        var report = await ReadAsync(await Post(client, "/api/IncomeExpenseReport/GetReport", new { FromDate = day.Date, ToDate = day.Date.AddDays(1).AddSeconds(-1) }));
        var rows = report["Rows"]!.ToDictionary(r => (string)r["CategoryName"]!, r => (decimal)r["Total"]!);
        // The report is keyed by category name, and the new category names exist only in this
        // test.
        Assert.Equal(70_000m, rows["Thu cước CF"]);
        Assert.Equal(45_000m, rows["Chi xăng CF"]);
    }

    /// <summary>A user without the finance roles reads his own wallet's transactions, not another user's.</summary>
    [Fact]
    public async Task A_wallet_holder_reads_his_own_wallet_but_not_another_users()
    {
        // The Founder is signed in only to get his user id, so that one of the two wallets below
        // is someone else's.
        var (_, founderId) = await HostedFounder.LogInAsync(_host, "fin_holder");
        string[] roleNames = ["Transaction.GetDetail", "Transaction.GetStatistics", "Transaction.GetBalanceHistory"];
        int holderId;
        using (var scope = _host.Services.CreateScope())
        {
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
            // Each role is created only when it is missing, so a role that already exists in the
            // shared database is reused.
            foreach (var name in roleNames)
                if (await roles.FindByNameAsync(name) == null)
                    await roles.CreateAsync(new Role { Name = name });
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            // The holder gets only the three Transaction roles, with none of the finance roles the
            // Founder has.
            var holder = new User { UserName = "wallet.holder", Email = "wallet.holder@example.com", PhoneNumber = "0900000131", CreatedTime = DateTimeOffset.Now };
            Assert.True((await users.CreateAsync(holder, "Wallet-Test-9x")).Succeeded);
            await users.AddToRolesAsync(holder, roleNames);
            holderId = holder.Id;
        }
        // Each call makes a new Personal wallet of 80,000 for the given user, together with one
        // 80,000 CODFee transaction into it.
        Transaction Fee(int userId) => new()
        {
            Id = Guid.NewGuid(), Wallet = new Wallet { UserId = userId, WalletType = WalletType.Personal, Balance = 80_000, CreatedTime = DateTimeOffset.Now },
            Amount = 80_000, TransactionDirection = TransactionDirection.In, TransactionType = TransactionType.CODFee, TransactionDate = DateTimeOffset.Now, CreatedTime = DateTimeOffset.Now
        };
        var (own, other) = (Fee(holderId), Fee(founderId));
        await InDbAsync(db => { db.AddRange(own, other); return Task.FromResult(0); });
        // The holder signs in with his own password. The checks below are made as him, not as the
        // Founder.
        var client = await HostedFounder.SignInAsync(_host, "wallet.holder", "Wallet-Test-9x");

        // Reading his own transaction gives Result 1; reading the Founder's gives Result 3. The
        // same pair of codes separates the statistics and the balance history below.
        Assert.Equal(1, (int)(await ReadAsync(await client.GetAsync($"/api/Transaction/{own.Id}")))["Result"]!);
        Assert.Equal(3, (int)(await ReadAsync(await client.GetAsync($"/api/Transaction/{other.Id}")))["Result"]!);
        // The statistics and the current balance both equal the single 80,000 credit in his
        // wallet.
        Assert.Equal(80_000m, (decimal)(await ReadAsync(await client.GetAsync($"/api/Transaction/Statistics/{own.WalletId}")))["TotalIncome"]!);
        Assert.Equal(3, (int)(await ReadAsync(await client.GetAsync($"/api/Transaction/Statistics/{other.WalletId}")))["Result"]!);
        Assert.Equal(80_000m, (decimal)(await ReadAsync(await client.GetAsync($"/api/Transaction/BalanceHistory/{own.WalletId}")))["CurrentBalance"]!);
        Assert.Equal(3, (int)(await ReadAsync(await client.GetAsync($"/api/Transaction/BalanceHistory/{other.WalletId}")))["Result"]!);
    }

    /// <summary>Bank, wallet and price list reads map their rows; the fuel card keyword search filters.</summary>
    [Fact]
    public async Task Bank_wallet_price_and_fuel_card_screens_answer_from_their_rows()
    {
        var client = await LogInAsync("fin_maps");
        await ReadAsync(await Post(client, "/api/Bank/Create", new { BankCode = "TSTB", FullName = "Ngân hàng Thử nghiệm", BrandName = "TestBank" }));
        // The bank list comes back wrapped under a lower-case "data" key.
        Assert.Contains((await ReadAsync(await client.GetAsync("/api/Bank/GetAll")))["data"]!, b => (string?)b["BankCode"] == "TSTB");

        var customer = NewCustomer("Khách Bảng Giá PL");
        await InDbAsync(async db =>
        {
            // The user is looked up inside the same scope because the wallet needs the Founder's
            // id.
            var founderId = await db.Users.Where(u => u.UserName == "fin_maps").Select(u => u.Id).SingleAsync();
            db.Add(new Wallet { UserId = founderId, WalletType = WalletType.PersonalWallet, Balance = 123_000, CreatedTime = DateTimeOffset.Now });
            db.Add(customer);
            // The customer is saved first so that its id exists: the price row below is tied to it
            // by CustomerId, not by navigation.
            await db.SaveChangesAsync();
            db.Add(new Price { Name = "", CustomerId = customer.Id, RouteId = 1, PriceType = PriceType.ByWeight, MinWeight = 0, MaxWeight = 1000, Value = 18_000, CreatedTime = DateTimeOffset.Now });
            db.Add(new FuelCard { CardNumber = "FC-987654", CardholderName = "Nguyễn Thẻ", CreatedTime = DateTimeOffset.Now });
            return 0;
        });

        // GetMyWallet returns the 123,000 PersonalWallet that was seeded for this Founder.
        Assert.Equal(123_000m, (decimal)(await ReadAsync(await client.GetAsync("/api/Wallet/GetMyWallet")))["Balance"]!);
        var prices = await ReadAsync(await client.GetAsync($"/api/Price/GetPriceList?customerId={customer.Id}&priceType={(int)PriceType.ByWeight}"));
        Assert.Equal(18_000m, (decimal)Assert.Single(prices["PriceList"]!)["Value"]!);
        // The keyword has spaces around it and is in lower case, and the test still expects it to
        // find FC-987654 by its prefix.
        var cards = await ReadAsync(await Post(client, "/api/FuelCard/Search", Search(new { Keyword = " fc-9876 " })));
        Assert.Equal("FC-987654", (string?)Assert.Single(cards["Items"]!)["CardNumber"]);
    }

    /// <summary>A new database has the default customer, so the listed price list saves and reads back; its goods category is none.</summary>
    [Fact]
    public async Task The_default_price_list_saves_and_reads_back_on_a_new_database()
    {
        var client = await LogInAsync("fin_default_price");
        var row = new { RouteId = 1, MinWeight = 0, MaxWeight = 2, Value = 25_000m };
        // The PUT is sent with AsDeclared so the screen's PascalCase names, such as PriceType and
        // PriceList, reach the program.
        var saved = await ReadAsync(await client.PutAsJsonAsync("/api/Price/UpdateDefaultPriceList", new { PriceType = (int)PriceType.ByWeight, PriceList = new[] { row } }, AsDeclared));
        // Result 1 is the answer this screen is expected to give on a save.
        Assert.Equal(1, (int)saved["Result"]!);
        var list = await ReadAsync(await client.GetAsync($"/api/Price/GetDefaultPriceList?priceType={(int)PriceType.ByWeight}"));
        var read = Assert.Single(list["PriceList"]!);
        Assert.Equal((25_000m, 2), ((decimal)read["Value"]!, (int)read["MaxWeight"]!));
        // The default goods category is expected to be none, which is answered as 0.
        Assert.Equal(0, (int)(await ReadAsync(await client.GetAsync("/api/Price/GetDefaultGoodsCategoryId")))["Value"]!);
    }

    [Fact]
    public async Task Category_trees_nest_children_under_their_roots()
    {
        var client = await LogInAsync("fin_tree");
        foreach (var screen in new[] { "ExpenseCategory", "IncomeCategory" })
        {
            // The codes are built from the screen name's length: "ExpenseCategory" gives G15 and
            // C15, "IncomeCategory" gives G14 and C14. Each screen's codes therefore differ from
            // the other's.
            await ReadAsync(await Post(client, $"/api/{screen}/CreateOrUpdate", new { Code = $"G{screen.Length}", Name = $"Gốc {screen}" }));
            var rootId = (int)(await ReadAsync(await client.GetAsync($"/api/{screen}/GetAll"))).First(c => (string?)c["Name"] == $"Gốc {screen}")["Id"]!;
            // The child is created with the root's id as its ParentId. The root's id is found by
            // name, since CreateOrUpdate's answer is not used.
            await ReadAsync(await Post(client, $"/api/{screen}/CreateOrUpdate", new { Code = $"C{screen.Length}", Name = $"Con {screen}", ParentId = rootId }));

            var tree = await ReadAsync(await client.GetAsync($"/api/{screen}/Hierarchy"));
            // The hierarchy lists roots with their Children nested. The root is found by id, and
            // it must hold exactly this one child.
            var root = tree.Single(c => (int)c["Id"]! == rootId);
            Assert.Equal($"Con {screen}", (string?)Assert.Single(root["Children"]!)["Name"]);
        }
    }

    [Fact]
    public async Task A_vehicle_loan_stores_each_truck_once_and_the_list_counts_them_and_dates_it()
    {
        var client = await LogInAsync("fin_loan");
        // The truck is seeded with its own new agency.
        var truck = await InDbAsync(db => { var t = new Truck { LicensePlate = "51C-123.45", Agency = new() { Name = "Bưu cục xe" }, CreatedTime = DateTimeOffset.Now }; db.Add(t); return Task.FromResult(t); });
        // The loan names its single truck with a purchase price. TruckCount and the stored rows
        // must both come out as exactly one.
        await ReadAsync(await Post(client, "/api/VehicleLoan/CreateOrUpdate", new
        {
            LoanAmount = 600_000_000m, DownPayment = 200_000_000m, BankName = "VCB", ContractNumber = "HDV-TEST-1", InterestRate = 9m,
            TermMonths = 12, StartDate = DateTimeOffset.Now, MonthlyPaymentDay = 5,
            Trucks = new[] { new { TruckId = truck.Id, PurchasePrice = 800_000_000m } }
        }));

        var loans = await ReadAsync(await Post(client, "/api/VehicleLoan/Search", Search(new { Keyword = "HDV-TEST-1" })));
        var loan = Assert.Single(loans["Items"]!);
        Assert.Equal(1, (int)loan["TruckCount"]!);
        // A year above 2000 rules out the default DateTimeOffset, whose year is 1.
        Assert.True(((DateTimeOffset)loan["CreatedTime"]!).Year > 2000, "a loan is listed with the time it was made");
        // The database must hold one VehicleLoanTruck row for this loan.
        Assert.Equal(1, await InDbAsync(db => db.Set<VehicleLoanTruck>().CountAsync(t => t.VehicleLoanId == (int)loan["Id"]!)));
    }

    [Fact]
    public async Task A_driver_neither_pays_settles_nor_deletes_a_vehicle_loan()
    {
        var client = await LogInAsync("fin_loan_rights");
        // The Founder creates the loan with no trucks. The driver then acts on the loan's first
        // scheduled installment.
        await ReadAsync(await Post(client, "/api/VehicleLoan/CreateOrUpdate", new
        {
            LoanAmount = 120_000_000m, BankName = "VCB", ContractNumber = "HDV-RIGHTS-1", InterestRate = 9m,
            TermMonths = 12, StartDate = DateTimeOffset.Now, MonthlyPaymentDay = 5
        }));
        var loanId = (int)Assert.Single((await ReadAsync(await Post(client, "/api/VehicleLoan/Search", Search(new { Keyword = "HDV-RIGHTS-1" }))))["Items"]!)["Id"]!;
        // The schedule is read as an array, and its first entry's id is the installment the driver
        // tries to pay.
        var installmentId = (int)(await ReadAsync(await client.GetAsync($"/api/VehicleLoan/{loanId}/Schedule")))[0]!["Id"]!;
        using (var scope = _host.Services.CreateScope())
        {
            // The driver is an Employee who is given only the "Driver Permission" set, found by
            // name among all permissions. The scope closes before he signs in.
            var driver = new User { UserName = "driver.loan", Email = "driver.loan@example.com", PhoneNumber = "0900000095", UserType = UserType.Employee, CreatedTime = DateTimeOffset.Now };
            Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<User>>().CreateAsync(driver, "Driver-Test-9x")).Succeeded);
            var permissions = scope.ServiceProvider.GetRequiredService<IPermissionService>();
            await permissions.AssignPermissionToUserAsync(driver.Id, (await permissions.GetAllPermissionsAsync()).First(p => p.Name == "Driver Permission").Id);
        }
        var driverClient = await HostedFounder.SignInAsync(_host, "driver.loan", "Driver-Test-9x");

        // Paying, settling and deleting must each be answered 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(driverClient, "/api/VehicleLoan/PayInstallment", new
        { Id = installmentId, ActualPrincipalAmount = 10_000_000m, ActualInterestAmount = 900_000m, ActualPaidAmount = 10_900_000m, ActualPaidDate = DateTimeOffset.Now })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(driverClient, $"/api/VehicleLoan/{loanId}/Settlement", new { SettlementDate = DateTimeOffset.Now })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await driverClient.DeleteAsync($"/api/VehicleLoan/{loanId}")).StatusCode);
        // The database is then checked on its own: the installment is still unpaid, no settlement
        // exists, and the loan is not deleted. A 403 that still wrote any of these would fail
        // here.
        Assert.Null(await InDbAsync(db => db.Set<LoanRepaymentSchedule>().Where(r => r.Id == installmentId).Select(r => r.ActualPaidDate).SingleAsync()));
        Assert.False(await InDbAsync(db => db.Set<LoanSettlement>().AnyAsync(x => x.VehicleLoanId == loanId)));
        Assert.True(await InDbAsync(db => db.Set<VehicleLoan>().AnyAsync(l => l.Id == loanId && !l.IsDeleted)));
    }

    [Fact]
    public async Task An_export_by_ids_finds_the_orders_it_was_given()
    {
        var client = await LogInAsync("fin_exp");
        // The order is seeded with no money fields at all. The empty callback leaves its OrderFin
        // at defaults.
        var order = await InDbAsync(db => { var o = NewOrder(NewCustomer("Khách Xuất EX"), "EX-1", OrderStatus.Delivered, _ => { }); db.Add(o); return Task.FromResult(o); });

        // The body is a bare JSON array of order ids. One order is found and none is missing.
        var result = await ReadAsync(await Post(client, "/api/ExportOrder/export-by-ids", new[] { order.Id }));
        Assert.Equal((1, 0), ((int)result["TotalOrders"]!, (int)result["NotFoundOrders"]!));

        // The same file name a second time writes the file anew.
        foreach (var _ in new[] { 1, 2 })
            Assert.Equal(1, (int)(await ReadAsync(await Post(client, "/api/ExportOrder/export", new { FileName = "xuat-lai-EX", OrderIds = new[] { order.Id } })))["TotalOrders"]!);
    }

    /// <summary>The ledger screens keep what they are given and list it; the reconciliation export writes its file.</summary>
    [Fact]
    public async Task Ledger_screens_save_and_list_what_they_are_given()
    {
        var client = await LogInAsync("fin_ledger");
        var all = Search(new { });
        // The category and type are sent as numbers, as the screen sends them.
        await ReadAsync(await Post(client, "/api/ChartOfAccount/CreateOrUpdate", new { Code = "1111", Name = "Tiền mặt VND", Level = 1, Type = 1, Category = 1 }));
        Assert.Contains((await ReadAsync(await Post(client, "/api/ChartOfAccount/Search", all)))["Items"]!, a => (string?)a["Code"] == "1111");

        // Creating a bank answers its new id under "Key". The bank account is then tied to that
        // id.
        var bankId = (int)(await ReadAsync(await Post(client, "/api/Bank/Create", new { BankCode = "LDG", FullName = "Ngân hàng Sổ cái", BrandName = "LedgerBank" })))["Key"]!;
        await ReadAsync(await Post(client, "/api/BankAccount/CreateOrUpdate", new { BankId = bankId, AccountName = "Công ty", AccountNumber = "0011223344" }));
        // The account list shows the bank's brand name, LedgerBank, as its BankName.
        Assert.Contains((await ReadAsync(await Post(client, "/api/BankAccount/Search", all)))["Items"]!, a => (string?)a["AccountNumber"] == "0011223344" && (string?)a["BankName"] == "LedgerBank");
        await ReadAsync(await Post(client, "/api/MyBankAccount/CreateOrUpdate", new { BankId = bankId, AccountNumber = "5566778899", AccountHolderName = "FIN LEDGER" }));
        Assert.Contains(await ReadAsync(await client.GetAsync("/api/MyBankAccount/GetAll")), a => (string?)a["AccountNumber"] == "5566778899");

        await ReadAsync(await Post(client, "/api/ExpenseCategory/CreateOrUpdate", new { Code = "VPP", Name = "Văn phòng phẩm LG" }));
        await ReadAsync(await Post(client, "/api/IncomeCategory/CreateOrUpdate", new { Name = "Thu khác LG" }));
        var expenseCategory = (await ReadAsync(await client.GetAsync("/api/ExpenseCategory/GetAll"))).First(c => (string?)c["Name"] == "Văn phòng phẩm LG");
        var incomeCategory = (await ReadAsync(await client.GetAsync("/api/IncomeCategory/GetAll"))).First(c => (string?)c["Name"] == "Thu khác LG");
        await ReadAsync(await Post(client, "/api/Expense/CreateOrUpdate", new { Amount = 120_000m, ExpenseCategoryId = (int)expenseCategory["Id"]!, Description = "Mua giấy LG", PaymentMethod = 1 }));
        await ReadAsync(await Post(client, "/api/Income/CreateOrUpdate", new { Amount = 90_000m, IncomeCategoryId = (int)incomeCategory["Id"]!, Description = "Bán phế liệu LG" }));
        Assert.Contains((await ReadAsync(await Post(client, "/api/Expense/Search", all)))["Items"]!, e => (string?)e["Description"] == "Mua giấy LG" && (decimal)e["Amount"]! == 120_000m);
        Assert.Contains((await ReadAsync(await Post(client, "/api/Income/Search", all)))["Items"]!, i => (string?)i["Description"] == "Bán phế liệu LG" && (decimal)i["Amount"]! == 90_000m);

        var export = await ReadAsync(await Post(client, "/api/Reconciliation/ExportExcel", new { }));
        // The export answers a file path, and the test checks that the file exists on this
        // machine's disk.
        Assert.True(File.Exists((string?)export["FilePath"]), export.ToString());
    }

    /// <summary>The VAT invoice list maps its rows; a fuel card statement lists its card's number.</summary>
    [Fact]
    public async Task Vat_invoice_and_fuel_card_statement_lists_show_their_rows()
    {
        var client = await LogInAsync("fin_lists");
        var cardId = await InDbAsync(async db =>
        {
            // The VAT invoice is seeded directly. Its listed TotalAmount must equal the 1,080,000
            // stored.
            db.Add(new VatInvoice { InvoiceNumber = "VAT-0042", SellerName = "Cty Bán", IssueDate = DateTimeOffset.Now, TotalAmount = 1_080_000, CreatedTime = DateTimeOffset.Now });
            var card = new FuelCard { CardNumber = "FC-STMT-1", CardholderName = "Lê Sao Kê", CreatedTime = DateTimeOffset.Now };
            db.Add(card);
            await db.SaveChangesAsync();
            return card.Id;
        });
        var vat = await ReadAsync(await Post(client, "/api/VatInvoice/Search", Search(new { })));
        Assert.Contains(vat["Items"]!, v => (string?)v["InvoiceNumber"] == "VAT-0042" && (decimal)v["TotalAmount"]! == 1_080_000m);

        var day = DateTimeOffset.Now;
        // The statement covers the 30 days before today and falls due 15 days later.
        await ReadAsync(await Post(client, "/api/FuelCardStatement/CreateOrUpdate", new { FuelCardId = cardId, StatementDate = day, PeriodFrom = day.AddDays(-30), PeriodTo = day, DueDate = day.AddDays(15), TotalCharges = 3_000_000m }));
        var statements = await ReadAsync(await Post(client, "/api/FuelCardStatement/Search", Search(new { })));
        // The statement is found by its card's id, and its FuelCardNumber comes from that card.
        Assert.Equal("FC-STMT-1", (string?)statements["Items"]!.Single(x => (int)x["FuelCardId"]! == cardId)["FuelCardNumber"]);
    }

    /// <summary>A tax invoice starts as a draft and is issued with the numbers its status screen sends (Draft 2, Issued 3); it reads back with its VAT info, slip code and PDF.</summary>
    [Fact]
    public async Task A_tax_invoice_is_issued_with_the_status_its_screen_sends()
    {
        var client = await LogInAsync("fin_tax");
        var (slipId, vatInfoId) = await InDbAsync(async db =>
        {
            var customer = NewCustomer("Khách Hóa Đơn TX");
            // The slip is seeded already Approved with 108,000 in fees. The VAT info is the
            // customer's default, and its tax code must show on the invoice.
            var slip = new CustomerReconciliationSlip { Code = "CR-TX-1", Customer = customer, Status = CustomerReconciliationSlipStatus.Approved, TotalFeeAmount = 108_000, CreatedTime = DateTimeOffset.Now };
            var vatInfo = new VatInfo { Customer = customer, CompanyName = "Cty TX", TaxCode = "0101234567", IsDefault = true, CreatedTime = DateTimeOffset.Now };
            db.AddRange(slip, vatInfo);
            await db.SaveChangesAsync();
            return (slip.Id, vatInfo.Id);
        });
        var created = await ReadAsync(await Post(client, "/api/TaxInvoice/Create", new { CustomerReconciliationSlipId = slipId, VatInfoId = vatInfoId }));
        // A newly made invoice comes back with status 2.
        Assert.Equal(2, (int)created["Status"]!);

        // A small PDF document is sent as the invoice file, with the application/pdf content type.
        var pdf = new ByteArrayContent("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n"u8.ToArray());
        pdf.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        // The status goes as the text "3", as the status screen sends it. The date is written in
        // round-trip "O" format, with its offset.
        var form = new MultipartFormDataContent
        {
            { new StringContent((string)created["TaxInvoiceId"]!), "TaxInvoiceId" }, { new StringContent("0000123"), "InvoiceNumber" }, { new StringContent(DateTimeOffset.Now.ToString("O")), "InvoiceDate" },
            { new StringContent("3"), "Status" }, { pdf, "Files", "hoadon.pdf" }
        };
        var updated = await ReadAsync(await client.PostAsync("/api/TaxInvoice/UpdateStatus", form));
        Assert.True((int)updated["Result"]! == (int)Lada.Framework.DTO.Result.Success, updated.ToString());
        var invoice = await ReadAsync(await client.GetAsync($"/api/TaxInvoice/{created["TaxInvoiceId"]}"));
        // The read-back combines the new status, the tax code from the VAT info and the slip's
        // code.
        Assert.Equal((3, "0101234567", "CR-TX-1"), ((int)invoice["Status"]!, (string?)invoice["TaxCode"], (string?)invoice["ReconciliationSlipCode"]));
        Assert.EndsWith(".pdf", (string?)invoice["PdfUrl"]);
    }

    /// <summary>
    /// A customer the reconciliation summary lists has its waiting orders listed; a reconciliation takes them out of the
    /// summary, and keeps the transfer proof images uploaded for it.
    /// </summary>
    [Fact]
    public async Task A_reconciliation_takes_the_waiting_orders_the_summary_lists()
    {
        var client = await LogInAsync("fin_recon");
        var order = await InDbAsync(db =>
        {
            // The order's 400,000 COD is waiting for payment. This stage is what places the
            // customer in the reconciliation summary.
            var o = NewOrder(NewCustomer("Khách Đối Soát RX"), "RX-1", OrderStatus.Delivered, f => { f.CollectAmount = 400_000; f.CodStage = OrderCodStage.OrderWaitForPayment; });
            db.Add(o);
            return Task.FromResult(o);
        });
        var summary = await ReadAsync(await Post(client, "/api/Reconciliation/SearchCustomersForReconciliation", Search(new { Keyword = "Đối Soát RX" })));
        Assert.Equal(400_000m, (decimal)Assert.Single(summary["Items"]!)["PendingCodAmount"]!);
        // The order list is filtered by CustomerId, which InDbAsync's save filled in on the order.
        var orders = await ReadAsync(await Post(client, "/api/Reconciliation/SearchReconciliableOrders", Search(new { CustomerId = order.CustomerId })));
        Assert.Equal(order.Id, (int)Assert.Single(orders["Items"]!)["Id"]!);

        // The reconciliation covers the last day and takes the one order by id.
        var created = await ReadAsync(await Post(client, "/api/Reconciliation/Create", new { CustomerId = order.CustomerId, FromDate = DateTimeOffset.Now.AddDays(-1), ToDate = DateTimeOffset.Now, OrderIds = new[] { order.Id } }));
        Assert.True((int)created["Result"]! == (int)Lada.Framework.DTO.Result.Success, created.ToString());
        // Once reconciled, the order no longer waits, so the customer drops out of the summary.
        Assert.Empty((await ReadAsync(await Post(client, "/api/Reconciliation/SearchCustomersForReconciliation", Search(new { Keyword = "Đối Soát RX" }))))["Items"]!);

        // Builds one PNG part per name under the "files" field that the upload expects.
        MultipartFormDataContent Proofs(params string[] names)
        {
            var form = new MultipartFormDataContent();
            foreach (var name in names)
            {
                var image = new ByteArrayContent(Convert.FromBase64String(OnePixelPng));
                image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                form.Add(image, "files", name);
            }
            return form;
        }
        var id = (int)created["Data"]!["Id"]!;
        await ReadAsync(await client.PostAsync($"/api/Reconciliation/UploadTransferProof/{id}", Proofs("ck1.png", "ck2.png")));
        var proofs = await ReadAsync(await client.GetAsync($"/api/Reconciliation/GetTransferProof/{id}"));
        Assert.Equal(2, proofs.Count());
        // The PNG uploads are listed back with .webp URLs, so the stored images are WebP copies.
        Assert.All(proofs, p => Assert.EndsWith(".webp", (string?)p["Url"]));
        // Uploading to an id far beyond any reconciliation made here is answered 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/Reconciliation/UploadTransferProof/{int.MaxValue}", Proofs("ck3.png"))).StatusCode);
    }

    /// <summary>A bank and a fuel card statement imported a second time add nothing: their rows' day and minute are read in +07.</summary>
    [Fact]
    public async Task A_statement_imported_twice_stores_its_rows_once()
    {
        var client = await LogInAsync("fin_stmt2");
        var tcb = (int)(await ReadAsync(await Post(client, "/api/Bank/Create", new { BankCode = "Techcombank", FullName = "Ngân hàng Kỹ Thương", BrandName = "Techcombank" })))["Key"]!;
        await ReadAsync(await Post(client, "/api/BankAccount/CreateOrUpdate", new { BankId = tcb, AccountName = "CTY SAO KE", AccountNumber = "1903222444" }));
        // The account's id is found in the active accounts by its number, since CreateOrUpdate's
        // answer is not used.
        var accountId = (int)(await ReadAsync(await client.GetAsync("/api/BankAccount/GetActiveAccounts"))).Single(a => (string?)a["AccountNumber"] == "1903222444")["Id"]!;
        await ReadAsync(await Post(client, "/api/FuelCard/CreateOrUpdate", new { CardNumber = "FC-TWICE-1", CardholderName = "Lê Hai Lần" }));
        // The card's id is taken from the first row of a search by its number prefix.
        var cardId = (int)(await ReadAsync(await Post(client, "/api/FuelCard/Search", Search(new { Keyword = "FC-TWICE" }))))["Items"]![0]!["Id"]!;

        // Builds a one-sheet workbook whose first row is the header. EPPlus cells are 1-based,
        // hence the +1 on row and column.
        static ByteArrayContent Sheet(params string[][] rows)
        {
            using var package = new OfficeOpenXml.ExcelPackage();
            var cells = package.Workbook.Worksheets.Add("Sao kê").Cells;
            // Each string goes in as cell text, so dates and amounts reach the import as text, in
            // the form a bank sheet gives them.
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++) cells[r + 1, c + 1].Value = rows[r][c];
            return new ByteArrayContent(package.GetAsByteArray());
        }
        async Task<JToken> Import(string url, string field, ByteArrayContent sheet, string idField, int id)
            => await ReadAsync(await client.PostAsync(url, new MultipartFormDataContent { { new StringContent(id.ToString()), idField }, { sheet, field, "sao-ke.xlsx" } }));
        // The same two sheets are imported twice. The second run must find every row already
        // stored.
        for (var run = 1; run <= 2; run++)
        {
            // The bank sheet has separate debit and credit columns, with comma thousands. The rows
            // are a 1,000,000 credit and a 50,000 debit, with running balances of 1,000,000 and
            // 950,000.
            var bank = await Import("/api/BankAccount/ImportStatement", "ExcelFile", Sheet(["Ngày", "Mô tả", "Mã GD", "Nợ", "Có", "Số dư"],
                ["13/12/2026", "Chuyen khoan", "FT-2X-1", "", "1,000,000", "1,000,000"], ["14/12/2026", "Thanh toan phi", "FT-2X-2", "50,000", "", "950,000"]), "BankAccountId", accountId);
            // Both fuel rows fall on 14/12 at 10:30 and 18:45. Read in +07, they stay on the same
            // day, so the rows match again on the second import.
            var fuel = await Import("/api/FuelCard/ImportStatement", "File", Sheet(["Số thẻ", "Thời gian giao dịch", "Số tiền"],
                ["FC-TWICE-1", "14/12/2026 10:30", "-1,200,000"], ["FC-TWICE-1", "14/12/2026 18:45", "-800,000"]), "FuelCardId", cardId);
            // First run: both sheets store 2 rows each. Second run: neither stores anything, and
            // the fuel import counts its 2 rows as duplicates.
            Assert.Equal(run == 1 ? (2, 2, 0) : (0, 0, 2), ((int)bank["ProcessedRows"]!, (int)fuel["ProcessedRows"]!, (int)fuel["DuplicateRows"]!));
            // On the second run, each bank row is refused with a message saying the transaction
            // already exists.
            if (run == 2) Assert.All(bank["ErrorMessages"]!, m => Assert.Contains("Giao dịch đã tồn tại", (string?)m));
        }
    }

    /// <summary>A fuel card amount written with one dot between its thousands, as VND amounts are, is read in whole đồng.</summary>
    [Fact]
    public async Task A_fuel_card_amount_with_one_thousands_dot_is_imported_in_full()
    {
        var client = await LogInAsync("fin_dot");
        await ReadAsync(await Post(client, "/api/FuelCard/CreateOrUpdate", new { CardNumber = "FC-DOT-1", CardholderName = "Lê Dấu Chấm" }));
        var cardId = (int)(await ReadAsync(await Post(client, "/api/FuelCard/Search", Search(new { Keyword = "FC-DOT" }))))["Items"]![0]!["Id"]!;
        using var package = new OfficeOpenXml.ExcelPackage();
        var cells = package.Workbook.Worksheets.Add("Sao kê").Cells;
        (cells[1, 1].Value, cells[1, 2].Value, cells[1, 3].Value) = ("Số thẻ", "Thời gian giao dịch", "Số tiền");
        (cells[2, 1].Value, cells[2, 2].Value, cells[2, 3].Value) = ("FC-DOT-1", "15/12/2026 09:10", "-800.000");
        var upload = new MultipartFormDataContent { { new StringContent(cardId.ToString()), "FuelCardId" }, { new ByteArrayContent(package.GetAsByteArray()), "File", "sao-ke.xlsx" } };
        // The single row is imported.
        Assert.Equal(1, (int)(await ReadAsync(await client.PostAsync("/api/FuelCard/ImportStatement", upload)))["ProcessedRows"]!);

        // The amount is stored as 800,000 without its minus sign, so the dot was read as a
        // thousands separator.
        Assert.Equal(800_000m, await InDbAsync(db => db.Set<FuelCardTransaction>().Where(t => t.FuelCardId == cardId).Select(t => t.Amount).SingleAsync()));
    }

    /// <summary>
    /// A base64 PNG whose bytes are sent wherever an upload needs an image file.
    /// </summary>
    private const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
}
