// Stand-in for a user's Hermes server: one of each thing the tool discovers.
using System.Text.Json.Serialization;
using Evlatia.Hermes.Core.Attributes;
using Evlatia.Hermes.Server.Clients;
using Microsoft.AspNetCore.Mvc;

namespace Sample
{
    public class OrderHub(HermesClients<IOrderClient> clients)
    {
        public HermesClients<IOrderClient> Clients { get; } = clients;

        [HermesMethod]
        public Task<Order> GetOrder(int id) => Task.FromResult(new Order { Id = id });

        [HermesMethod("orders.place")]
        public Task PlaceOrder(Order order, string note, CancellationToken cancellationToken) => Task.CompletedTask;

        [HermesMethod]
        public Task<Page<Order>> ListOrders(int page) => Task.FromResult(new Page<Order>());

        [HermesMethod]
        public async IAsyncEnumerable<Order> WatchOrders(OrderStatus status)
        {
            await Task.Yield();
            yield return new Order { Status = status };
        }
    }

    /// <summary>What the server calls on its clients.</summary>
    public interface IOrderClient
    {
        Task Refreshed();
        Task OrderShipped(Order order);
        Task Progress(int done, int total);
        Task<bool> Confirm(string question);
        IAsyncEnumerable<Line> ScanShelf(int shelf);
    }

    [ApiController]
    [Route("api/[controller]")]
    public class OrdersController : ControllerBase
    {
        [HttpGet]
        public IEnumerable<Order> GetAll() => [];

        [HttpGet("{id}")]
        public ActionResult<Order> Get(int id) => new Order { Id = id };

        [HttpPost]
        public ActionResult<Order> Create(Order order) => order;

        [HttpPut("{id}")]
        public IActionResult Update(int id, Order order) => NoContent();

        [HttpDelete("{id}")]
        public IActionResult Delete(int id) => NoContent();
    }

    public enum OrderStatus { Open = 1, Shipped = 5 }

    public class Order
    {
        public int Id { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime? ShippedAt { get; set; }
        public List<Line> Lines { get; set; } = [];
        public Payment? Payment { get; set; }
        public Billing.Address? BillTo { get; set; }
        public Shipping.Address? ShipTo { get; set; }
        public string? @event { get; set; }

        [JsonIgnore]
        public string? Secret { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? Memo { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Gift { get; set; }
    }

    public class Line
    {
        public string Sku { get; set; } = "";
        public Dictionary<string, int> Quantities { get; set; } = [];
        public Note? Remark { get; set; }

        public class Note
        {
            public string Text { get; set; } = "";
        }
    }

    public abstract class Payment
    {
        public decimal Amount { get; set; }
    }

    public class CardPayment : Payment
    {
        public string Last4 { get; set; } = "";
    }

    public class Page<T>
    {
        public List<T> Items { get; set; } = [];
        public int Total { get; set; }
    }
}

namespace Sample.Billing
{
    public class Address
    {
        public string Iban { get; set; } = "";
    }
}

namespace Sample.Shipping
{
    public class Address
    {
        public string Street { get; set; } = "";
    }
}
