// Stand-in for CotcSdk.InappPurchase (the SDK's in-app purchase plugin): product info from the configured
// products, and a billing stand-in that answers unpaid. A purchase goes through only when a test has marked a
// receipt for that product paid with GameServer.MarkPaid (receipt = "<productId>" or "<productId>:<anything>").
using System.Collections.Generic;
using CotcSdk.Server;

namespace CotcSdk.InappPurchase {
	public class ProductInfo : PropertiesObject {
		public string ProductId;
		public float Price;
		public string Currency;
		public ProductInfo(Bundle props) : base(props) {
			ProductId = props["productId"];
			Price = props["price"];
			Currency = props["currency"].AsString("EUR");
		}
	}

	public class PurchasedProduct : PropertiesObject {
		public string CotcProductId;
		public string PaidCurrency;
		public float PaidPrice;
		public string Receipt;
		public StoreType StoreType;
		public PurchasedProduct(Bundle props) : base(props) {
			CotcProductId = props["productId"];
			PaidCurrency = props["currency"];
			PaidPrice = props["price"];
			Receipt = props["receipt"];
			StoreType = StoreType.GooglePlay;
		}
	}

	public class CotcInappPurchaseGameObject : UnityEngine.MonoBehaviour {
		/// <summary>The store's price and currency for each product (taken from the product's configuration).</summary>
		public Promise<List<ProductInfo>> FetchProductInfo(List<ConfiguredProduct> products) {
			List<Bundle> configs = new List<Bundle>();
			foreach (ConfiguredProduct p in products) configs.Add(Bundle.CreateObject("productId", p.ProductId));
			return Request.Send(() => {
				var list = new List<ProductInfo>();
				foreach (Bundle c in configs) list.Add(new ProductInfo(GameServer.Instance.FindProduct(c["productId"]).Clone()));
				return list;
			});
		}

		/// <summary>Rejects with "purchase cancelled" unless a paid receipt for the product is waiting.</summary>
		public Promise<PurchasedProduct> LaunchPurchase(Gamer gamer, ProductInfo product) {
			string productId = product.ProductId;
			float price = product.Price;
			string currency = product.Currency;
			return Request.Send(() => {
				string receipt = GameServer.Instance.PaidReceiptFor(productId);
				if (receipt == null) throw new CotcException(ErrorCode.Canceled, 0, "purchase cancelled");
				Bundle b = Bundle.CreateObject();
				b["productId"] = productId;
				b["price"] = price;
				b["currency"] = currency;
				b["receipt"] = receipt;
				return new PurchasedProduct(b);
			});
		}

		public Promise<Done> CloseTransaction(PurchasedProduct product) {
			return Request.Send(() => new Done(true, Bundle.CreateObject()));
		}
	}
}
