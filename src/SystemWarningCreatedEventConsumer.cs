/*
 * Adds a warning to the admin system warnings list whenever a system warning created event is
 * raised, using the licence message that the injected TestDataPlugin returns. The handler awaits
 * that message, does nothing when it is null or empty, and otherwise appends one entry prefixed
 * with PluginLog.SystemName.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Services.Events;
using Nop.Services.Seo;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Messages;

namespace MelveVo.Plugin.Payments.GoCardlessPayment
{
    /// <summary>
    /// Represents the system warning created event consumer
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly TestDataPlugin _logger;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
        {
            _logger = testDataPlugin;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle system warning created event
        /// </summary>
        /// <param name="eventMessage">Event</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            // The message is fetched on every event, so each raised event triggers a new lookup.
            var text = await _logger.GetMessageAboutLicenceAsync();

            if (string.IsNullOrEmpty(text))
                return;

            // DontEncode is set, so the text, including the system name prefix, is shown without
            // HTML encoding.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName} - {text}",
                DontEncode = true
            });
        }

        #endregion
    }
}
