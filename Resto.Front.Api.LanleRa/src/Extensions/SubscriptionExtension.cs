using System;
using System.Reactive.Disposables;
using Resto.Front.Api.LanleRa.DAL;

namespace Resto.Front.Api.LanleRa.Extensions
{
	/// <summary>
	/// Поддержка оперирования подпиской на события.
	/// </summary>
	internal static class SubscriptionExtension
	{
		/// <summary>
		/// Сервис операций.
		/// </summary>
		private static readonly IOperationService operationService = PluginContext.Operations;

		/// <summary>
		/// Сервис уведомления.
		/// </summary>
		private static readonly INotificationService notificationService = PluginContext.Notifications;

		/// <summary>
		/// Подписка на события.
		/// </summary>
		/// <param name="subscriptions">Подписки.</param>
		/// <exception cref="Exception">Ошибка в процессе подписки.</exception>
		internal static void Subscribe(this CompositeDisposable subscriptions)
		{
			// The container is added first, so disposing the composite disposes it together with
			// the culture subscription.
			subscriptions.Add(DIContainer.Instance);
			subscriptions.Add(notificationService.CurrentCultureChanged.Subscribe(xc => ReinitializeCultureSubscribe(xc.Item1, xc.Item2)));
		}

		/// <summary>
		/// Пересмотр моделей для зависящих от языка свойств.
		/// </summary>
		/// <param name="culture">Обслуживаемая зона пользователя.</param>
		/// <param name="uiCulture">Обслуживаемая зона интерфейса.</param>
		private static void ReinitializeCultureSubscribe(System.Globalization.CultureInfo culture = null, System.Globalization.CultureInfo uiCulture = null)
		{
			// The culture is read from the terminal settings only when both arguments are null. If
			// exactly one is null, that null is assigned as it stands.
			if (culture is null && uiCulture is null)
			{
				var settings = operationService.GetHostTerminalSettings();
				culture = settings.Culture;
				uiCulture = settings.UICulture;
			}
			System.Globalization.CultureInfo.CurrentCulture = culture;
			System.Globalization.CultureInfo.CurrentUICulture = uiCulture;

			// The thread defaults are set as well, so threads started later get the same cultures
			// as the current one.
			System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
			System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
		}

		/// <summary>
		/// Отписка от событий.
		/// </summary>
		/// <param name="subscriptions">Подписка.</param>
		internal static void Unsubscribe(this CompositeDisposable subscriptions) => subscriptions?.Dispose();
	}
}
