/*
 * Links a POS order to the loyalty cloud. GetRows flattens order items into rows,
 * GetPurchaseRequest wraps them in a calculation query, and SendPurchase posts it, notifies the
 * cashier and stores the result per order through Storage. FindClient identifies the guest by
 * phone or card, registering on request, then runs SendPurchase with the order's stored data.
 * AddPaymentTypesToOrder turns a response back into discount and payment entries, matching
 * response rows to stored rows by position.
 */
using Resto.Front.Api.GarvaVex.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using Client = Resto.Front.Api.GarvaVex.Client;
using Resto.Front.Api.GarvaVex.Logger;

namespace Resto.Front.Api.GarvaVex.Helpers {
	public static class TorvazaHelper {
		private static readonly PluginLogger _logger = new PluginLogger("TorvazaHelper");

		public static CloudData SendPurchase(IOrder order, Client client, CloudData cloud_data) {
			// Reloads the order by id so rows and sums reflect its current state, not the instance
			// passed in.
			order = PluginContext.Operations.GetOrderById(order.Id);

			// Data already marked processed is returned as is, with no cloud call.
			if(cloud_data != null && (cloud_data?.processed ?? false)) {
				return cloud_data;
			}

			var response = CloudApi.SetPurchase(GetPurchaseRequest(order, client, cloud_data, DateTime.Now));

			// A null response is treated as no connection: the order's stored data is removed and
			// saved, and the caller gets null.
			if(response == null) {
				PluginContext.Operations.AddErrorMessage("Отсутствие интернета на кассе. Обратитесь к администратору", "GarvaVex");
				Storage.RemoveData(order.Id);
				Storage.Save();
				return null;
			}

			// For error code 17 nothing is stored or shown; the data already in Storage for the
			// order is returned, which may be null.
			if(response.errorCode == 17) {
				return Storage.GetData(order.Id);
			}
			
			if(client != null) {
				PluginContext.Operations.AddNotificationMessage(
				string.Format("Карта лояльности {0} / Доступно для списания: {1} бон.", client?.fullName, response?.calculationResult?.bonuses?.maxToApply),
					"GarvaVex",
					Settings.Default.notification_timeout
				);
			}

			// Rows are built with setid true so each keeps its order-item Id, which
			// AddPaymentTypesToOrder pairs with response rows by index.
			var data = new CloudData {
				orderId = order.Id,
				client = client,
				processed = false,
				purchase = response,
				rows = GetRows(order, order.Items, true),
				sum = order.FullSum
			};

			// The bonus amount to apply carries over from the previous data; a first calculation
			// starts at 0.
			if(cloud_data != null) {
				data.bonus = cloud_data.bonus;
			}
			else {
				data.bonus = 0;
			}

			// Removing before adding makes the new data take the place of any earlier entry for
			// the order; it is saved before Sync.
			Storage.RemoveData(order.Id);
			Storage.AddData(data);
			Storage.Save();
			Storage.Sync(order.Id);

			return data;
		}

		/// <summary>
		/// Looks the guest up by phone (asked for when not given) or by a scanned card; an unknown
		/// phone is registered when register is set. Returns the order recalculated for the guest,
		/// or null.
		/// </summary>
		public static CloudData FindClient(IOrder order, string caption, IViewManager viewManager, bool register, string phone) {
			// Stays null when a phone is passed in, so a given phone skips the dialog and is
			// looked up alone.
			string card = null;
			if(string.IsNullOrEmpty(phone)) {
				var input = viewManager.ShowExtendedInputDialog(caption, "Введите номер телефона или отсканируйте карту", new ExtendedInputDialogSettings {
					NumericInputMode = NumericInputMode.NumericString,
					TabTitleNumericString = "Телефон",
					EnableCardSlider = true,
					EnableBarcode = true,
					TabTitleBarcode = "Карта"
				});
				// The dialog returns one result type per tab: a numeric string gives the phone, a
				// barcode or a swiped card's Track2 gives the card.
				phone = (input as StringInputDialogResult)?.Result;
				card = (input as BarcodeInputDialogResult)?.Barcode ?? (input as CardInputDialogResult)?.Track2;
			}
			if(string.IsNullOrEmpty(phone) && string.IsNullOrEmpty(card)) {
				return null;
			}

			var balance = CloudApi.Balance(new BalanceRequest { phoneNumber = phone, card = card });
			// error keeps the last cloud response so its hint or description can be shown if no
			// client is found.
			BaseResponse error = balance;
			var client = balance?.client;
			// Registration is tried only when the balance call answered but found no client,
			// register is set and a phone is known; a card alone never registers.
			if(client == null && balance != null && register && !string.IsNullOrEmpty(phone)) {
				var registered = CloudApi.Register(new RegisterRequest {
					phoneNumber = phone,
					shop = new Shop() { code = Settings.Default.shop_code, name = Settings.Default.shop_name }
				});
				error = registered;
				client = registered?.client;
			}
			if(client == null) {
				// A null error means the last call got no response; otherwise the hint is
				// preferred, then the description, then a generic not-found text.
				PluginContext.Operations.AddErrorMessage(error == null ? "Отсутствие интернета на кассе. Обратитесь к администратору" : (error.hint ?? error.description ?? "Клиент не найден"), "GarvaVex");
				return null;
			}

			// Passing the stored data keeps the order's promocode and bonus amount in the new
			// calculation.
			return SendPurchase(order, client, Storage.GetData(order.Id));
		}

		/// <summary>
		/// Missing client or calculation values become a null card and zero amounts; the timestamp
		/// is the current time.
		/// </summary>
		internal static CashOperationData GetCashOperationData(CloudData cloud_data) {
			return
				new CashOperationData() {
					cardString = cloud_data?.client?.cardString,
					collectBonuses = cloud_data?.purchase?.calculationResult?.bonuses?.collected ?? 0,
					dateTime = DateTime.Now,
					deviceId = Settings.Default.deviceId,
					sum = cloud_data?.purchase?.calculationResult?.total ?? 0
				};
		}

		internal static PurchaseRequest GetPurchaseRequest(IOrder order, Client client, CloudData cloud_data, DateTime dateTime) {
			// Falls back from the order's cashier to its waiter, then to the literal "1", for both
			// code and name.
			var cashier = new Cashier() {
				code = order.Cashier?.Id.ToString() ?? order.Waiter?.Id.ToString() ?? "1",
				name = order.Cashier?.Name.ToString() ?? order.Waiter?.Name.ToString() ?? "1"
			};

			// Rows are built without Ids, the client is reduced to card and phone, executedAt is
			// local time with its UTC offset, and applyBonuses is the stored bonus or 0.
			var calculationQuery =
				new CalculationQuery() {
					cashier = cashier,
					shop = new Shop() { code = Settings.Default.shop_code, name = Settings.Default.shop_name },
					client = client != null ?
					new Client() {
						card = client?.cardString,
						phoneNumber = client?.phoneNumber
					}
					: null,
					rows = GetRows(order, order.Items),
					promocode = cloud_data?.promocode,
					executedAt = dateTime.ToString("yyyy-MM-ddTHH:mm:sszzz"),
					applyBonuses = cloud_data?.bonus ?? 0
				};

			return
				new PurchaseRequest() {
					txid = order.Id.ToString(),
					calculationQuery = calculationQuery
				};
		}

		internal static void AddPaymentTypesToOrder(PurchaseResponse response, List<Row> rows, IOperationService operations, Guid orderId) {
			// Each response row's discount is offer plus rounding plus promocode, e.g. 10 + 0.5 +
			// 0 = 10.5; discountSum totals these over all rows.
			var discountSum = response?.calculationResult?.rows.Sum(a => (a.discounts.offer + a.discounts.rounding + a.discounts.promocode)) ?? 0;
            // Pairs response rows with the given rows by index, so rows must be in the order sent
            // and carry Ids, as built with setid true; rows without a positive discount are left
            // out.
            var discounts = response.calculationResult?.rows?.Select((a, index) => (rows[index].Id.Value, (a.discounts.offer + a.discounts.rounding + a.discounts.promocode))).Where(a => a.Item2 > 0).ToList() ?? new List<(Guid, decimal)>();
            CloudPayments.AddDiscountTypeToOrder(CloudPayments.Discount, orderId, discountSum, discountSum, discountSum, operations, discounts);

			// The promocode payment type is added with zero amounts; the bonus one gets the
			// applied bonuses and the maximum that could be applied.
			CloudPayments.AddPaymentTypeToOrder(CloudPayments.Promocode, orderId, 0, 0, 0, operations);
			CloudPayments.AddPaymentTypeToOrder(CloudPayments.Bonus, orderId,
				response.calculationResult?.bonuses?.applied ?? 0,
				0,
				response.calculationResult?.bonuses?.maxToApply ?? 0,
				operations);
		}

		/// <summary>
		/// Flattens the order in item order: each product is followed by its modifiers, each
		/// compound item by its primary then secondary component, each with its modifiers, then its
		/// common modifiers; service items only when the setting allows.
		/// </summary>
		public static List<Row> GetRows(IOrder order, IReadOnlyList<IOrderRootItem> items, bool setid = false) {
			var rows = new List<Row>();
			foreach(var item in items) {
				if(item.Deleted) continue;
				decimal orderPrice;
				if(item is IOrderProductItem) {
					orderPrice = (item as IOrderProductItem).Price;
					// manualDiscount is list price times amount minus result sum; for price 100,
					// amount 2 and result sum 180 it is 20.
					Row singleRow = new Row {
						qty = (item as IOrderProductItem).Amount,
						Id = item.Id,
						product = new CloudDataRowProduct {
							blackPrice = orderPrice,
							sku = (item as IOrderProductItem).Product.Number,
							title = (item as IOrderProductItem).Product.Name,
							externalId = (item as IOrderProductItem).Product.Id.ToString(),
							category = (item as IOrderProductItem).Product.Category?.Name,
							categoryExternalId = (item as IOrderProductItem).Product.Category?.Id.ToString()
						},
						manualDiscount =
							(item as IOrderProductItem).Price 
							* (item as IOrderProductItem).Amount 
							- (item as IOrderProductItem).ResultSum
					};

					// Discounts the order applied to this item are subtracted so they are not sent
					// as manual; with 15 applied to the item above, 20 becomes 5.
					if(order.Discounts.Count > 0) {
						var discountSum = order.AppliedDiscounts?.Where(a => a.DiscountSumByOrderItemId != null).SelectMany(a => a.DiscountSumByOrderItemId).Where(a => a.Key == item.Id).Select(a => a.Value).Sum() ?? 0;
						singleRow.manualDiscount -= discountSum;
					}
					// Clamped at 0, so an item whose result sum exceeds its list total sends no
					// negative discount.
					if(singleRow.manualDiscount < 0) {
						singleRow.manualDiscount = 0;
					}
					rows.Add(singleRow);

					// Modifier rows use the same price-times-amount-minus-result-sum rule but get
					// no order-discount adjustment.
					foreach(var modifier in ((item as IOrderProductItem).AssignedModifiers)) {
						Row modifierRow = new Row {
							Id = modifier.Id,
							qty = modifier.Amount,
							product = new CloudDataRowProduct {
								title = modifier.Product.Name,
								blackPrice = modifier.Price,
								sku = modifier.Product.Number
							},
							manualDiscount = (modifier.Price * modifier.Amount) - modifier.ResultSum,
						};
						if(modifierRow.manualDiscount < 0) {
							modifierRow.manualDiscount = 0;
						}
						rows.Add(modifierRow);
					}
					continue;
				}
				if(item is IOrderCompoundItem) {
					var compoundItem = item as IOrderCompoundItem;
					if(compoundItem.PrimaryComponent != null) {
						// Component rows take their quantity from the compound item's amount and
						// send no manualDiscount.
						rows.Add(new Row {
							Id = compoundItem.PrimaryComponent.Id,
							qty = compoundItem.Amount,
							product = new CloudDataRowProduct {
								title = compoundItem.PrimaryComponent.Product.Name,
								blackPrice = compoundItem.PrimaryComponent.Price,
								sku = compoundItem.PrimaryComponent.Product.Number
							},
						});
						if(compoundItem.PrimaryComponent.Modifiers.Count > 0) {
							foreach(var modifier in compoundItem.PrimaryComponent.Modifiers) {
								rows.Add(new Row {
									Id = modifier.Id,
									qty = modifier.Amount,
									product = new CloudDataRowProduct {
										title = modifier.Product.Name,
										blackPrice = modifier.Price,
										sku = modifier.Product.Number
									}
								});
							}
						}
					}
					if(compoundItem.SecondaryComponent != null) {
						rows.Add(new Row {
							Id = compoundItem.SecondaryComponent.Id,
							qty = compoundItem.Amount,
							product = new CloudDataRowProduct {
								title = compoundItem.SecondaryComponent.Product.Name,
								blackPrice = compoundItem.SecondaryComponent.Price,
								sku = compoundItem.SecondaryComponent.Product.Number
							},
						});
						if(compoundItem.SecondaryComponent.Modifiers.Count > 0) {
							foreach(var modifier in compoundItem.SecondaryComponent.Modifiers) {
								rows.Add(new Row {
									Id = modifier.Id,
									qty = modifier.Amount,
									product = new CloudDataRowProduct {
										title = modifier.Product.Name,
										blackPrice = modifier.Price,
										sku = modifier.Product.Number
									}
								});
							}
						}
					}
					foreach(var modifier in compoundItem.CommonModifiers) {
						rows.Add(new Row {
							Id = modifier.Id,
							qty = modifier.Amount,
							product = new CloudDataRowProduct {
								title = modifier.Product.Name,
								blackPrice = modifier.Price,
								sku = modifier.Product.Number
							}
						});
					}
					continue;
				}
				if(item is IOrderServiceItem) {
					// Service items go in as one unit priced at their result sum, so any discount
					// already taken is inside the price; with the setting off they are only
					// logged.
					if(Settings.Default.calculate_discounts_for_service_items) { 
						var service = item as IOrderServiceItem;
						var serviceTotal = service.ResultSum;
						rows.Add(new Row {
							qty = 1,
							Id = item.Id,
							product = new CloudDataRowProduct {
								blackPrice = serviceTotal,
								sku = service.Service.Number,
								title = service.Service.Name,
								externalId = service.Service.Id.ToString(),
								category = service.Service.Category?.Name,
								categoryExternalId = service.Service.Category?.Id.ToString()
							},
						});
					}
                    else _logger.SignedInfo(item.Id.ToString() + " " + item.GetType().FullName.ToString(), "GetRows");
				}

				else _logger.SignedInfo(item.Id.ToString() + " " + item.GetType().FullName.ToString(), "GetRows");
			}

			// Without setid every row's Id is cleared before return, as for the rows
			// GetPurchaseRequest sends.
			if(!setid) {
				rows.ForEach(a => a.Id = null);
			}

			return rows;
		}
	}
}
