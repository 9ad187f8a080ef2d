/*
 * Checks the text helpers of BrarelioANTwrapper and its connect path. Three facts go through the
 * named values of the calibration, channel and update enums and check the label returned for each.
 * Each of them also checks that a value the test casts from outside the enum falls back to
 * "UNDEFINED". The fourth fact initialises the wrapper and subscribes a handler to
 * BushidoEventDelegate. It then adds and connects a Genius device and expects a channel-state
 * event that reports CH_OPENED.
 */
using System.Collections.Generic;
using Xunit;

namespace GeniusUpdate.Tests
{
    public class BrarelioANTwrapperTests
    {
        [Fact]
        public void CalStateTextNamesEachStateAndUndefinedOutsideTheEnum()
        {
            Assert.Equal("STOPPED", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_STOPPED));
            Assert.Equal("STARTED", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_STARTED));
            Assert.Equal("RUNNING", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_RUNNING));
            Assert.Equal("CALIBRATED", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_CALIBRATED));
            Assert.Equal("UNCALIBRATED", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_UNCALIBRATED));
            Assert.Equal("VALUE ERROR", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_ERR_VALUES));
            Assert.Equal("CADANCE ERROR", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_ERR_CADENCE));
            Assert.Equal("SPEED ERROR", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_ERR_SPEED));
            Assert.Equal("TIMEOUT ERROR", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_ERR_TIMEOUT));
            Assert.Equal("TORQUE ERROR", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_ERR_TORQUE));
            // CAL_RET_UNKNOWN is a named member, yet it shares the fallback text with an unnamed
            // value.
            Assert.Equal("UNDEFINED", BrarelioANTwrapper.GetCalStateText(cal_states.CAL_RET_UNKNOWN));
            // The test uses 7 as a value with no cal_states member, so this line exercises the
            // default branch, not a named case.
            Assert.Equal("UNDEFINED", BrarelioANTwrapper.GetCalStateText((cal_states)7));
        }

        [Fact]
        public void ChStateTextNamesEachStateAndUndefinedOutsideTheEnum()
        {
            Assert.Equal("UNASSIGNED", BrarelioANTwrapper.GetChStateText(ch_state.CH_UNASS));
            Assert.Equal("CLOSED", BrarelioANTwrapper.GetChStateText(ch_state.CH_CLOSED));
            Assert.Equal("BINDING", BrarelioANTwrapper.GetChStateText(ch_state.CH_BINDING));
            Assert.Equal("SEARCHING", BrarelioANTwrapper.GetChStateText(ch_state.CH_SEARCHING));
            Assert.Equal("OPEN", BrarelioANTwrapper.GetChStateText(ch_state.CH_OPENED));
            Assert.Equal("UNDEFINED", BrarelioANTwrapper.GetChStateText(ch_state.CH_UNDEFINED));
            // The same fallback is expected for a cast value as for the named CH_UNDEFINED member.
            Assert.Equal("UNDEFINED", BrarelioANTwrapper.GetChStateText((ch_state)9));
        }

        [Fact]
        public void UpdateStateTextNamesEachStepAndUndefinedOutsideTheEnum()
        {
            Assert.Equal("IDLE", BrarelioANTwrapper.GetUpdateStateText(upd_status.UPD_IDLE));
            Assert.Equal("ENTER_BOOT", BrarelioANTwrapper.GetUpdateStateText(upd_status.UPD_WAIT_BOOT));
            Assert.Equal("PROG_START", BrarelioANTwrapper.GetUpdateStateText(upd_status.UPD_WAIT_START));
            Assert.Equal("UPLOADING", BrarelioANTwrapper.GetUpdateStateText(upd_status.UPD_WAIT_BLOCK));
            Assert.Equal("PROG_END", BrarelioANTwrapper.GetUpdateStateText(upd_status.UPD_WAIT_END));
            Assert.Equal("RESTARTING", BrarelioANTwrapper.GetUpdateStateText(upd_status.UPD_WAIT_RESTART));
            Assert.Equal("COMPLETE", BrarelioANTwrapper.GetUpdateStateText(upd_status.UPD_COMPLETE));
            Assert.Equal("ERROR", BrarelioANTwrapper.GetUpdateStateText(upd_status.UPD_ERROR));
            // Every named update step has its own label, so only a cast value reaches "UNDEFINED"
            // here.
            Assert.Equal("UNDEFINED", BrarelioANTwrapper.GetUpdateStateText((upd_status)8));
        }

        [Fact]
        public void ConnectReportsTheOpenedChannelToTheEventHandler()
        {
            List<short> ChannelEvents = new List<short>();
            // The handler casts Type to bush_events and records only EV_CH_SC events. Other events
            // raised while connecting therefore cannot affect the assertion.
            ANT_EVENT_FUNC Handler = (Type, Event) =>
            {
                if ((bush_events)Type == bush_events.EV_CH_SC)
                    ChannelEvents.Add(Event);
            };

            // Init is asserted first, so a false result ends the test before any device is added
            // or any handler is attached.
            Assert.True(BrarelioANTwrapper.Init());
            BrarelioANTwrapper.InitWrapper();
            // The handler is subscribed before Connect, and the assertion follows Connect with no
            // wait. The CH_OPENED event must therefore arrive while Connect runs.
            BrarelioANTwrapper.BushidoEventDelegate += Handler;
            try
            {
                BrarelioANTwrapper.AddDevice(DEVICE_TYPES.GENIUS);
                Assert.True(BrarelioANTwrapper.Connect(DEVICE_TYPES.GENIUS, 12345));
                // The state is cast to short to match the list's element type. Contains checks
                // only that CH_OPENED is present among the recorded events.
                Assert.Contains((short)ch_state.CH_OPENED, ChannelEvents);
            }
            finally
            {
                // These cleanup steps run in finally, so a failed assertion still unsubscribes the
                // handler and closes the wrapper.
                BrarelioANTwrapper.BushidoEventDelegate -= Handler;
                BrarelioANTwrapper.Close();
            }
        }
    }
}
