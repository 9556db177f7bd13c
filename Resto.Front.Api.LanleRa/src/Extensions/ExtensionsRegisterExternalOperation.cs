/*
 * Registers ten external operations under one service name with the plugin's operations API and
 * pushes each disposable registration handle onto the caller's stack. Each registration pairs an
 * operation name with a handler: nine use explicit string-to-string type arguments and pass the
 * Invoke method of the delegate built by a Register*Operation class, and the last passes
 * GuestData.GetData and lets its types be inferred. Because the handles go onto a stack, a caller
 * that pops and disposes them releases the registrations in reverse order.
 */
using Resto.Front.Api.LanleRa.Service.RegisterOperations;
using Resto.Front.Api.LanleRa.Service;
using System.Collections.Generic;

namespace Resto.Front.Api.LanleRa.Extensions
{
    internal static class ExtensionsRegisterExternalOperation
    {
        /// <summary>
        /// Имя сервиса внешних операций.
        /// </summary>
        private const string ServiceName = "LanleRa";

        /// <summary>
        /// Имя операции чекина.
        /// </summary>
        private const string OperationNameCheckIn = "Checkin";
        /// <summary>
        /// Имя операции регистрации.
        /// </summary>
        private const string OperationNameRegister = "Register";
        /// <summary>
        /// Имя операции закрытия счета.
        /// </summary>
        private const string OperationNameCheckout = "CheckOut";
        /// <summary>
        /// Имя операции получения информации о заказе.
        /// </summary>
        private const string OperationNameGetInfo = "Getinfo";
        /// <summary>
        /// Имя операции получения ассетов.
        /// </summary>
        private const string OperationNameGetImages = "GetImages";
        /// <summary>
        /// Имя операции расчета и установки скидки.
        /// </summary>
        private const string OperationNameDiscount = "CalculateAndSetDiscount";
        /// <summary>
        /// These four names have no summaries, but they work like the ones above: external callers
        /// reach each handler under ServiceName by exactly this string.
        /// </summary>
        private const string OperationNameGarvoliaOrders = "GetGarvoliaOrders";
        private const string OperationNameGuestSelection = "GuestSelection";
        private const string OperationNameGiftCodes = "GiftCodes";
        private const string OperationNameGuestData = "GuestData";

        /// <summary>
        /// Регистрация внешних операций.
        /// </summary>
        /// <param name="disposables">Стек объектов для освобождения ресурсов из памяти</param>
        internal static void GetRegisterExternalOperation(this Stack<System.IDisposable> disposables)
        {
            // Invoke() runs once here, at registration time, so each handler delegate is built
            // once, and its Invoke method group is what the API calls for every request.
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameCheckIn, RegisterCheckingOperation.Invoke().Invoke));
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameRegister, RegisterRegisterOperation.Invoke().Invoke));
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameCheckout, RegisterCheckOutOperation.Invoke().Invoke));
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGetInfo, RegisterGetInfoOperation.Invoke().Invoke));
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGetImages, RegisterGetImagesOperation.Invoke().Invoke));
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameDiscount, RegisterCalculateAndSetDiscountOperation.Invoke().Invoke));
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGarvoliaOrders, RegisterGetGarvoliaOrdersOperation.Invoke().Invoke));
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGuestSelection, RegisterGuestSelectionOperation.Invoke().Invoke));
            disposables.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGiftCodes, RegisterGiftCodesOperation.Invoke().Invoke));
            // No type arguments are given on this call, so the compiler infers the request and
            // response types from the GuestData.GetData method group.
            disposables.Push(PluginContext.Operations.RegisterExternalOperation(ServiceName, OperationNameGuestData, GuestData.GetData));
        }
    }
}
