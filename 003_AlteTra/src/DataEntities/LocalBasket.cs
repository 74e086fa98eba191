/*
 * A basket held locally, as price ids with amounts. It is written out as JSON text of standing
 * prices, and a list of zone and slot pairs is crossed with the same items into one data list.
 */
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;

namespace AlteTra.DataEntities
{
  public class LocalBasket
  {
    public List<LocalBasketItem> items = new List<LocalBasketItem>();
    public string GetJson()
    {
      // The JSON is built by hand. Items (5,2) and (7,1) give { "standing": { "5":2 ,  "7":1 }},
      // and no items give { "standing": {}}. A repeated price_id is written twice as the same key.
      string str = "{ \"standing\": {";
      bool firstTime = true;
      
      foreach(LocalBasketItem item in items) {
        if (!firstTime) {
          str += ", "; // Add commas between price_ids, but before not after a "row".
        } else {
          firstTime = false;
        }
        str += " \""+ item.price_id.ToString() + "\":" + item.amount.ToString() + " ";
      }
      
      str += "}}"; // standing:{}
      return str;
    }
  }
  public class LocalBasketItem
  {
    public int price_id;
    public int amount;
  }
  public class ZoneSlotPairs
  {
    public List<ZoneSlotPair> items = new List<ZoneSlotPair>();
    public string GetJson(List<LocalBasketItem> basketItems)
    {
      dynamic jsonObject = new ExpandoObject();
      jsonObject.data = new List<dynamic>();

      // Every pair is combined with every basket item. Two pairs and three items give six entries,
      // grouped by pair. With no pairs or no items, the result is {"data":[]}.
      foreach(ZoneSlotPair item in this.items) {
        foreach(LocalBasketItem basketItem in basketItems) {
          dynamic sub_item = new ExpandoObject();
          sub_item.zone_id = item.zone_id;
          sub_item.price_id = basketItem.price_id;
          sub_item.slot_id = item.slot_id;
          jsonObject.data.Add(sub_item);
        }
      }

      return JsonConvert.SerializeObject(jsonObject);
    }
  }
  public class ZoneSlotPair
  {
    public int zone_id;
    public int slot_id;
  }
    
}
