/*
 * Runs as a hosted service that adds a loyalty button to the order edit screen and to the delivery
 * order edit screen, and removes both when the service stops. Pressing the button opens a chooser.
 * The first option runs check-in and the second asks for a coupon, which is stored against the
 * order's Id. After that, whatever was chosen, the discount service is run once. Its errors are
 * shown in a dialog on the WPF dispatcher and its success messages in an OK popup. Per-order data
 * lives in the storage service, keyed by order Id, and is read again after each step that can
 * change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Resources;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Microsoft.Extensions.Hosting;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class LoyaltyButton : IHostedService
    {
        /// <summary>
        /// Vector path data passed unchanged as the icon argument to both button registrations in
        /// StartAsync; nothing in this class reads or parses it.
        /// </summary>
        public const string IconGeometry =
            "M154.52 22.34c0 3.7-0.05 7.4 0.03 11.1c0.03 1.53-0.38 2.19-2.04 2.15c-4.25-0.11-3.85 0.31-3.86-3.83" +
            "    c-0.01-6.01 0-12.03-0.01-18.04c0-0.92 0-1.86-0.15-2.77c-0.66-4.16-2.95-6.15-7.19-6.27c-1.9-0.05-3.79-0.16-5.71-0.07" +
            "    c-6.31 0.29-9.1 3.06-9.17 9.42c-0.04 4.05-0.06 8.1 0.01 12.14c0.03 1.52-0.37 2.2-2.04 2.16c-4.09-0.1-3.56 0.22-3.59-3.52" +
            "    c-0.02-3.87 0.02-7.75-0.02-11.62c-0.06-5.27-3.14-8.28-8.42-8.57C110 4.5 107.64 4.6 105.28 4.7c-4.15 0.17-6.12 2.31-6.41 6.44" +
            "    c-0.51 7.28-0.14 14.56-0.26 21.85c-0.04 2.5-0.08 2.58-2.5 2.58c-3.67-0.01-3.39 0.39-3.39-3.32c-0.01-6.25 0.01-12.49 0-18.74" +
            "    c0-2.22 0.44-4.39 1.09-6.47c0.78-2.5 2.53-4.33 5.1-5.04c6.82-1.88 13.65-2.19 20.41 0.3c1.64 0.61 2.8 1.82 3.67 3.29" +
            "    c0.47 0.8 0.88 0.8 1.38 0.03c2.59-3.97 6.7-4.54 10.92-4.87c3.82-0.29 7.59-0.12 11.37 0.72c4.7 1.04 7.61 4.33 7.82 9.25" +
            "    c0.01 0.17 0.01 0.35 0.01 0.52c0 3.7 0 7.4 0 11.1C154.5 22.34 154.51 22.34 154.52 22.34z M51.27 37.02c1.79-0.08 3.48 0.49 5.16 0.84" +
            "c6.29 1.3 12.65 2.12 19.02 2.8c21.56 2.29 43.19 2.64 64.84 2.07" +
            "    c12.61-0.33 25.18-1.16 37.7-2.83c5.79-0.77 11.55-1.64 17.26-2.84c0.36-0.08 0.86-0.42 0.98 0.2c0.09 0.47-0.46 0.37-0.75 0.49" +
            "    c-5.79 2.5-11.86 4.13-17.99 5.53c-21.94 4.99-44.19 5.93-66.57 5.13c-13.03-0.47-25.94-1.95-38.69-4.64" +
            "    c-6.94-1.46-13.78-3.34-20.35-6.08C51.62 37.59 51.31 37.57 51.27 37.02z M22.71 35.59" +
            "c-4.29-0.11-8.46 0.06-12.56-0.77c-7-1.42-8.84-4.56-9.41-10.98c-0.36-4.06-0.43-8.2 0.21-12.28" +
            "    c1.05-6.68 4.9-8.91 10.02-9.92c8.41-1.67 16.88-1.36 25.33-0.04c4.92 0.77 7.92 4.03 8.08 8.87c0.04 1.32-0.36 2-1.76 1.84" +
            "    c-0.11-0.01-0.23 0-0.35 0c-1.15-0.03-2.42 0.22-3.43-0.17c-1.33-0.51-0.6-2.05-0.88-3.11c-0.72-2.76-2.81-3.83-5.22-4.13" +
            "    c-6.44-0.82-12.92-1-19.35 0.11c-3.96 0.69-5.87 3.22-6.2 7.23c-0.32 3.81-0.35 7.59-0.02 11.41c0.38 4.43 2.25 6.8 6.64 7.58" +
            "    c6.61 1.18 13.23 0.99 19.82-0.24c2.53-0.48 4.14-2.27 4.44-5.11c0.15-1.49 0.8-1.88 2.11-1.77c0.57 0.05 1.16 0.01 1.73 0.01" +
            "    c2.47 0.01 2.71 0.27 2.39 2.7c-0.56 4.21-2.62 6.44-6.76 7.55C32.62 35.67 27.59 35.42 22.71 35.59z M199.65 16.03" +
            "c0.08 2.72 0.09 5.44-0.75 8.07c-1.45 4.51-4.98 6.36-9.3 6.91c-6.55 0.84-13.1 0.95-19.7 0.15" +
            "    c-7.79-0.94-11.18-4.29-11.54-12.2c-0.15-3.35-0.05-6.69 0.65-10c0.75-3.59 4.12-6.65 8.1-7.37c6.59-1.19 13.21-1.31 19.84-0.66" +
            "    c1.88 0.19 3.77 0.52 5.59 1.09c5 1.57 6.77 5.39 7.09 10.2C199.72 13.48 199.65 14.76 199.65 16.03z M194.09 16.13" +
            "    c0-1.45 0.07-2.9-0.01-4.34c-0.21-3.8-2.39-6.47-5.76-7.04c-6.15-1.04-12.32-1.04-18.48-0.02c-2.88 0.48-4.88 2.44-5.4 5.36" +
            "    c-0.7 3.9-0.68 7.83-0.09 11.73c0.53 3.47 2.4 5.24 5.91 5.82c5.52 0.91 11.06 0.8 16.59 0.23c2.94-0.3 5.47-1.43 6.62-4.53" +
            "    C194.35 20.98 194.03 18.54 194.09 16.13z M68.5 0.6c3.96-0.1 8.02 0.03 11.95 1.05" +
            "c4.56 1.17 7.13 2.93 8.26 8.83c0.9 4.73 0.87 9.5-0.72 14.05" +
            "    c-1.47 4.21-4.11 5.69-9.41 6.5c-6.78 1.04-13.6 0.97-20.4 0.03c-6.42-0.88-9.58-3.7-10.32-10.32c-0.48-4.28-0.53-8.53 0.75-12.7" +
            "    c1.18-3.83 4.13-5.56 7.73-6.41C60.3 0.68 64.35 0.51 68.5 0.6z" +
            " M68.36 4.05c-3-0.19-5.98 0.14-8.95 0.65" +
            "    c-2.86 0.5-4.88 1.95-5.62 4.9c-0.92 3.7-0.84 7.42-0.4 11.17c0.6 5.13 3.23 6.62 7.66 7.14c4.88 0.57 9.79 0.47 14.69 0.02" +
            "    c4.55-0.42 6.57-2.26 7.44-6.73c0.69-3.56 0.58-7.09-0.12-10.65c-0.68-3.43-2.46-5.3-5.89-5.87C74.26 4.19 71.34 3.87 68.36 4.05z" +
            " M13.45 81.5c0 0.26-0.01 0.47-0.04 0.65c-0.03 0.17-0.07 0.32-0.13 0.44c-0.06 0.12-0.13 0.21-0.21 0.27" +
            "   c-0.08 0.06-0.18 0.09-0.3 0.09H1.71c-0.3 0-0.58-0.1-0.84-0.3c-0.26-0.2-0.4-0.55-0.4-1.05V58.44c0-0.1 0.03-0.19 0.08-0.27" +
            "   c0.05-0.08 0.14-0.14 0.27-0.18c0.13-0.05 0.3-0.08 0.52-0.12c0.22-0.03 0.48-0.05 0.79-0.05c0.32 0 0.59 0.02 0.8 0.05" +
            "   c0.21 0.03 0.38 0.07 0.51 0.12c0.13 0.04 0.22 0.11 0.27 0.18c0.05 0.08 0.08 0.17 0.08 0.27v21.63h8.97" +
            "   c0.12 0 0.22 0.03 0.3 0.09c0.08 0.06 0.15 0.14 0.21 0.25c0.06 0.11 0.1 0.25 0.13 0.44C13.44 81.02 13.45 81.24 13.45 81.5z M47.25 70.15" +
            "c0 2.02-0.24 3.85-0.71 5.47c-0.48 1.62-1.19 3.01-2.14 4.15c-0.95 1.14-2.14 2.02-3.57 2.63" +
            "   c-1.43 0.61-3.1 0.92-5.01 0.92c-1.88 0-3.51-0.28-4.88-0.84c-1.37-0.56-2.51-1.38-3.4-2.45c-0.9-1.07-1.56-2.4-2-3.98" +
            "   c-0.44-1.59-0.66-3.41-0.66-5.47c0-1.97 0.24-3.76 0.72-5.37c0.48-1.61 1.19-2.98 2.15-4.11c0.95-1.13 2.15-2 3.58-2.61" +
            "   c1.43-0.61 3.1-0.92 5.01-0.92c1.84 0 3.45 0.28 4.81 0.83c1.37 0.55 2.5 1.36 3.41 2.43c0.91 1.06 1.59 2.38 2.03 3.94" +
            "   S47.25 68.13 47.25 70.15z M43.74 70.38c0-1.42-0.13-2.74-0.38-3.95c-0.25-1.22-0.67-2.27-1.26-3.17c-0.59-0.9-1.37-1.6-2.35-2.1" +
            "   c-0.98-0.5-2.19-0.75-3.63-0.75c-1.44 0-2.65 0.27-3.63 0.81c-0.98 0.54-1.77 1.26-2.38 2.17c-0.61 0.9-1.05 1.96-1.31 3.16" +
            "   c-0.26 1.21-0.4 2.47-0.4 3.8c0 1.47 0.12 2.82 0.37 4.06c0.24 1.24 0.66 2.3 1.24 3.2c0.58 0.9 1.35 1.59 2.33 2.09" +
            "   c0.97 0.5 2.19 0.74 3.66 0.74c1.45 0 2.68-0.27 3.67-0.81c0.99-0.54 1.79-1.27 2.39-2.19c0.61-0.92 1.04-1.99 1.29-3.2" +
            "   C43.61 73.02 43.74 71.74 43.74 70.38z" +
            " M69.37 73.23v9.22c0 0.1-0.03 0.19-0.08 0.27c-0.05 0.08-0.14 0.14-0.27 0.18c-0.13 0.05-0.3 0.08-0.52 0.12" +
            "   c-0.22 0.03-0.48 0.05-0.79 0.05c-0.32 0-0.59-0.02-0.8-0.05c-0.21-0.03-0.38-0.07-0.52-0.12c-0.13-0.04-0.23-0.11-0.28-0.18" +
            "   c-0.05-0.08-0.08-0.17-0.08-0.27v-9.22l-7.08-14.11c-0.14-0.3-0.23-0.53-0.26-0.7c-0.03-0.17 0-0.3 0.1-0.39" +
            "   c0.1-0.09 0.27-0.15 0.52-0.17c0.25-0.03 0.59-0.04 1.02-0.04c0.39 0 0.7 0.01 0.94 0.04c0.24 0.03 0.43 0.06 0.57 0.11" +
            "   c0.14 0.04 0.25 0.11 0.32 0.19c0.07 0.08 0.14 0.19 0.2 0.32l3.46 7.19c0.32 0.68 0.64 1.4 0.96 2.15" +
            "   c0.32 0.75 0.65 1.5 0.98 2.26h0.04c0.29-0.73 0.6-1.47 0.91-2.19c0.31-0.73 0.63-1.45 0.95-2.16l3.48-7.23" +
            "   c0.04-0.13 0.09-0.24 0.16-0.33c0.07-0.09 0.17-0.16 0.29-0.2c0.12-0.04 0.29-0.08 0.51-0.11c0.22-0.03 0.5-0.04 0.83-0.04" +
            "   c0.46 0 0.83 0.02 1.09 0.05c0.26 0.03 0.45 0.09 0.55 0.18c0.1 0.09 0.14 0.22 0.11 0.39c-0.03 0.17-0.12 0.39-0.26 0.68" +
            "   L69.37 73.23z M110.52 81.77c0.1 0.28 0.16 0.51 0.16 0.69c0.01 0.17-0.04 0.31-0.14 0.4c-0.1 0.09-0.27 0.15-0.51 0.17" +
            "   c-0.24 0.03-0.56 0.04-0.96 0.04c-0.4 0-0.72-0.01-0.96-0.03c-0.24-0.02-0.42-0.05-0.54-0.1c-0.12-0.04-0.21-0.11-0.27-0.18" +
            "   c-0.06-0.08-0.11-0.17-0.16-0.29l-2.15-6.09h-10.4l-2.05 6.01c-0.04 0.12-0.09 0.22-0.15 0.3c-0.06 0.08-0.16 0.15-0.28 0.21" +
            "   c-0.12 0.06-0.3 0.1-0.52 0.13c-0.23 0.03-0.52 0.04-0.88 0.04c-0.37 0-0.68-0.02-0.92-0.05c-0.24-0.03-0.41-0.09-0.5-0.18" +
            "   c-0.1-0.09-0.14-0.22-0.14-0.4c0.01-0.17 0.06-0.4 0.16-0.69l8.39-23.24c0.05-0.14 0.12-0.26 0.2-0.35" +
            "   c0.08-0.09 0.21-0.16 0.37-0.21c0.16-0.05 0.37-0.09 0.62-0.11c0.25-0.02 0.57-0.03 0.96-0.03c0.41 0 0.75 0.01 1.03 0.03" +
            "   c0.27 0.02 0.49 0.05 0.66 0.11c0.17 0.05 0.3 0.13 0.39 0.22c0.09 0.1 0.16 0.22 0.21 0.36L110.52 81.77z M99.75 61.26h-0.02" +
            "   l-4.31 12.47h8.7L99.75 61.26z M137.09 81.5c0 0.26-0.01 0.47-0.04 0.65c-0.03 0.17-0.07 0.32-0.13 0.44c-0.06 0.12-0.13 0.21-0.21 0.27" +
            "   c-0.08 0.06-0.18 0.09-0.3 0.09h-11.06c-0.3 0-0.58-0.1-0.84-0.3c-0.26-0.2-0.4-0.55-0.4-1.05V58.44c0-0.1 0.03-0.19 0.08-0.27" +
            "   c0.05-0.08 0.14-0.14 0.27-0.18c0.13-0.05 0.3-0.08 0.52-0.12c0.22-0.03 0.48-0.05 0.79-0.05c0.32 0 0.59 0.02 0.8 0.05" +
            "   c0.21 0.03 0.38 0.07 0.51 0.12c0.13 0.04 0.22 0.11 0.27 0.18c0.05 0.08 0.08 0.17 0.08 0.27v21.63h8.97" +
            "   c0.12 0 0.22 0.03 0.3 0.09c0.08 0.06 0.15 0.14 0.21 0.25c0.06 0.11 0.1 0.25 0.13 0.44C137.08 81.02 137.09 81.24 137.09 81.5z M167.24 59.36" +
            "c0 0.25-0.01 0.46-0.04 0.64c-0.03 0.18-0.07 0.32-0.13 0.43s-0.13 0.19-0.21 0.24" +
            "   c-0.08 0.05-0.18 0.08-0.28 0.08h-7.04v21.69c0 0.1-0.03 0.19-0.08 0.27c-0.05 0.08-0.14 0.14-0.27 0.18" +
            "   c-0.13 0.05-0.3 0.08-0.51 0.12c-0.21 0.03-0.48 0.05-0.8 0.05c-0.31 0-0.57-0.02-0.79-0.05c-0.22-0.03-0.39-0.07-0.52-0.12" +
            "   c-0.13-0.04-0.22-0.11-0.27-0.18c-0.05-0.08-0.08-0.17-0.08-0.27V60.76h-7.04c-0.1 0-0.2-0.03-0.28-0.08" +
            "   c-0.08-0.05-0.15-0.13-0.2-0.24c-0.05-0.11-0.09-0.25-0.13-0.43c-0.03-0.18-0.05-0.39-0.05-0.64s0.02-0.46 0.05-0.65" +
            "   c0.03-0.19 0.07-0.34 0.13-0.45c0.05-0.12 0.12-0.2 0.2-0.25c0.08-0.05 0.18-0.08 0.28-0.08h17.4c0.1 0 0.2 0.03 0.28 0.08" +
            "   c0.08 0.05 0.15 0.14 0.21 0.25s0.1 0.27 0.13 0.45C167.23 58.9 167.24 59.12 167.24 59.36z M192.34 73.23v9.22" +
            "c0 0.1-0.03 0.19-0.08 0.27c-0.05 0.08-0.14 0.14-0.27 0.18c-0.13 0.05-0.3 0.08-0.52 0.12" +
            "   c-0.22 0.03-0.48 0.05-0.79 0.05c-0.32 0-0.59-0.02-0.8-0.05c-0.21-0.03-0.38-0.07-0.52-0.12c-0.14-0.04-0.23-0.11-0.28-0.18" +
            "   c-0.05-0.08-0.08-0.17-0.08-0.27v-9.22l-7.08-14.11c-0.14-0.3-0.23-0.53-0.26-0.7c-0.03-0.17 0-0.3 0.1-0.39" +
            "   c0.1-0.09 0.27-0.15 0.52-0.17c0.25-0.03 0.59-0.04 1.01-0.04c0.39 0 0.7 0.01 0.94 0.04c0.24 0.03 0.43 0.06 0.57 0.11" +
            "   c0.14 0.04 0.25 0.11 0.32 0.19c0.07 0.08 0.14 0.19 0.2 0.32l3.46 7.19c0.32 0.68 0.64 1.4 0.96 2.15" +
            "   c0.32 0.75 0.65 1.5 0.98 2.26h0.04c0.29-0.73 0.6-1.47 0.91-2.19c0.31-0.73 0.63-1.45 0.95-2.16l3.48-7.23" +
            "   c0.04-0.13 0.09-0.24 0.16-0.33c0.07-0.09 0.17-0.16 0.29-0.2c0.12-0.04 0.29-0.08 0.51-0.11c0.22-0.03 0.5-0.04 0.83-0.04" +
            "   c0.46 0 0.83 0.02 1.09 0.05c0.26 0.03 0.45 0.09 0.55 0.18c0.1 0.09 0.14 0.22 0.11 0.39c-0.03 0.17-0.12 0.39-0.26 0.68" +
            "   L192.34 73.23z";

        /// <summary>
        /// Holds the disposables returned by the two button registrations so StopAsync can remove
        /// both buttons with one call; once it has been disposed, a CompositeDisposable disposes
        /// anything added to it straight away.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        private readonly ISettingsService _settingsService;
        private readonly IStorageService _storage;
        private readonly ISetDiscountsService _setDiscounts;
        private readonly ICheckInService _checkIn;
        /// <summary>
        /// Overwritten from the context on every press, so it holds the operation service of the
        /// most recent press and stays null until the first press.
        /// </summary>
        public IOperationService OperationService { get; private set; }

        public LoyaltyButton(ISettingsService settingsService,
                             IStorageService storage,
                             ISetDiscountsService setDiscounts,
                             ICheckInService checkIn)
        {
            _settingsService = settingsService;
            _storage = storage;
            _setDiscounts = setDiscounts;
            _checkIn = checkIn;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The button title comes from the LoyaltyName setting as it is when the service
            // starts, and GarvoliaButton is the handler run on each press.
            _subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen(_settingsService.LoyaltyName, GarvoliaButton, IconGeometry));
            // The delivery registration returns a tuple and only Item2 is kept as the disposable;
            // the lambda hands the richer delivery context to the adapter DeliveryGarvoliaButton.
            _subscriptions.Add(PluginContext.Operations.AddButtonToDeliveryOrderEditScreen(_settingsService.LoyaltyName, false, true, x => DeliveryGarvoliaButton(x), IconGeometry).Item2);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Disposing the composite disposes each registration it holds, which takes both
            // buttons off their screens.
            _subscriptions.Dispose();
            return Task.CompletedTask;
        }

        public void GarvoliaButton((IOrder Order, IOperationService OperationService, IViewManager ViewManager) ctx)
        {
            PluginLog.StartMethod(PluginContext.Log);
            OperationService = ctx.OperationService;
            // Read before the popup opens so that Options can show the already checked-in client,
            // rather than the check-in label, as the first entry.
            var data = _storage.GetData(ctx.Order.Id);
            // The returned index follows the order of the list built by Options: 0 is the check-in
            // or client entry and 1 is the coupon entry. Any other value skips both branches but
            // still reaches the discount step below.
            var choice = ctx.ViewManager.ShowChooserPopup(
                strings.Choose,
                Options(data),
                -1,
                ButtonWidth.Default);
            // The first entry runs check-in even when it shows a client's name, so pressing the
            // name runs check-in again for that order.
            if (choice == 0)
            {
                PluginLog.DebugInfo(PluginContext.Log, "choice == 0");
                _checkIn.Invoke(ctx);
            }
            if (choice == 1)
            {
                PluginLog.DebugInfo(PluginContext.Log, "choice == 1");
                AddCoupon(ctx);
            }
            // Runs after every press, including when the popup was dismissed, so discounts are
            // always worked out again from the data currently stored for the order. The errors and
            // success collections are filled by the service through the out parameters.
            _setDiscounts.Invoke(
                ctx.Order,
                ctx.OperationService,
                out var errors,
                out var success);

            // The whole dictionary of errors is handed to the RedeemError dialog, which gets the
            // settings service as well.
            if (errors.Count > 0)
            {
                PluginLog.DebugError(PluginContext.Log, $"errors.Count: {errors.Count}");
                ShowRedeemError(errors);
            }

            data = _storage.GetData(ctx.Order.Id);

            if (success.Count > 0)
            {
                PluginLog.DebugInfo(PluginContext.Log, $"success.Count: {success.Count}");
                // Success lines are joined with CRLF, so ["A", "B"] becomes "A\r\nB". Aggregate
                // throws on an empty sequence, which the Count check above rules out.
                ctx.ViewManager.ShowOkPopup("Success", success.Aggregate((a, b) => $"{a}\r\n{b}"), null);
            }
            PluginLog.FinishMethod(PluginContext.Log);
        }

        private void ShowRedeemError(Dictionary<string, string> errors)
        {
                // Dispatcher.Invoke runs the dialog on the WPF UI thread and blocks until
                // ShowDialog returns, so the handler continues only after the error dialog is
                // closed.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var r = new RedeemError(_settingsService, errors);
                    r.ShowDialog();
                });
        }

        /// <summary>
        /// Always returns exactly two entries, with the coupon entry second. With no data or no
        /// clients the result is [Check_in, Add_coupon]. With one client that is not main and has
        /// firstName null and phoneNumber "123", the result is ["123", Add_coupon].
        /// </summary>
        private IList<string> Options(GarvoliaData? data)
        {
            var result = new List<string>();
            if (data == null || data.clients.Count == 0)
            {
                result.Add(strings.Check_in);
            }
            else
            {
                // Uses the main client, or the first client when no client is main: its first
                // name, or its phone number when the name is null.
                var client = data.clients.FirstOrDefault(a => a.main) ?? data.clients.FirstOrDefault();
                result.Add(client.firstName ?? client.phoneNumber);
            }
            result.Add(strings.Add_coupon);
            return result;
        }

        private void AddCoupon((IOrder Order, IOperationService OperationService, IViewManager ViewManager) ctx)
        {
            PluginLog.StartMethod(PluginContext.Log);
            var data = _storage.GetData(ctx.Order.Id);
            // Creates the default record for the order when none exists yet, so that a record is
            // present before the coupon is read.
            if (data == null)
            {
                PluginLog.DebugInfo(PluginContext.Log, "data == null");
                _storage.AddDefaultData(ctx.Order.Id);
            }
            var result = ctx.ViewManager.ShowExtendedInputDialog("Enter coupon", "",
                new ExtendedInputDialogSettings()
                {
                    TabTitleNumericString = "Coupon", EnableCardSlider = true, EnableBarcode = true, TabTitleBarcode = "Coupon"
                });

            // Only a barcode result or a card result is read, taking the barcode or the card's
            // track 2. Any other result type, including a cancelled dialog, gives null, and then
            // nothing is stored.
            var coupon = (result as Data.View.BarcodeInputDialogResult)?.Barcode
                         ?? (result as Data.View.CardInputDialogResult)?.Track2;

            if (!string.IsNullOrEmpty(coupon))
            {
                PluginLog.DebugInfo(PluginContext.Log, $"Coupon: {coupon}");
                // Read again because AddDefaultData above may have just created the record.
                var d = _storage.GetData(ctx.Order.Id);
                var codes = d?.codes ?? new List<string>();
                // Duplicates are dropped and the stored list is never changed in place. With codes
                // ["A"], coupon "B" gives a new list ["A", "B"], while coupon "A" keeps ["A"] as
                // it is.
                if (!codes.Contains(coupon))
                {
                    codes = new List<string>(codes) { coupon };
                }

                // Sends the updated code list back to storage together with the existing gift
                // codes unchanged, or an empty list when the order has no record.
                _storage.AddRedeem(
                    ctx.Order.Id,
                    codes,
                    d?.giftCodes ?? new List<string>());
            }

            PluginLog.FinishMethod(PluginContext.Log);
        }

        /// <summary>
        /// Adapts the delivery-screen context to GarvoliaButton. The payment-type tuple is ignored.
        /// </summary>
        private void DeliveryGarvoliaButton((IDeliveryOrder Order, IOperationService OperationService, IViewManager ViewManager, (Guid PaymentType, string? Code, bool CanDelete, string Title) tuple) x)
        {
            // The delivery order fills the IOrder slot of the context, so storage, check-in and
            // discounts are keyed by the delivery order's Id exactly as for a normal order.
            GarvoliaButton((x.Order, x.OperationService, x.ViewManager));
        }
    }
}
