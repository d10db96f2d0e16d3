using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions;

public static class OrderExtension
{
    /// <summary>
    /// Количество каждой позиции заказа по артикулу (номеру продукта)
    /// </summary>
    public static Dictionary<string, int> GetPositionList(this IOrder order) =>
        order.Items
             .GroupBy(x => x.Product.Number)
             .ToDictionary(x => x.Key, x => (int)x.Sum(s => s.Amount));

    /// <summary>
    /// Позиция заказа с этим продуктом или null
    /// </summary>
    public static IOrderProductItem Find(this IOrder order, Guid productId) =>
        order.Items.FirstOrDefault(x => x.Product.Id == productId);
}
