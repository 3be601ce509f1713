/*
 * Reads and resets service-interval (CBS) records on a vehicle through IVehicleConnector. The
 * constructor pushes the module's protocol configuration to the connector and picks the opening
 * request. GetCBSValues then walks four fixed device addresses: it points the shared
 * ProtocolConfig at each one, opens the session, reads a block with a 0x22 request and splits the
 * reply into CBSItem records through ParseCBSItems, FindItemHeader and ParseCBSItem. ResetCBSValue
 * takes one of those items, builds write frames whose layout depends on the item's frame length,
 * reset type and protocol, and sends up to three of them in order. Both methods change
 * _controlModule.ProtocolConfig, so its addresses stay at the last device used.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DiagnoseFramework;
using NLog;

namespace DiagModel.Protocol
{
    public class ProcessCBS
    {
        /// <summary>
        /// Opening request sent to a device before any read or write. The constructor replaces both
        /// bytes for UDS_Part3, so the contents belong to each instance even though the reference
        /// is readonly.
        /// </summary>
        private readonly byte[] _CBSRead = new byte[]
        {
            0x1A,
            0x80
        };
        private IControlModule _controlModule;
        private IVehicleConnector _vehicleConnector;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Pushes the current protocol config to the connector at once. The opening request is
        /// chosen only here, so a protocol change after construction does not change _CBSRead.
        /// </summary>
        public ProcessCBS(IControlModule controlModule, IVehicleConnector vehicleConnector)
        {
            _controlModule = controlModule;
            _vehicleConnector = vehicleConnector;
            _vehicleConnector.SetProtocolConfig(_controlModule.ProtocolConfig);

            if (_controlModule.ProtocolConfig.Protocol == Protocols.UDS_Part3)
            {
                _CBSRead[0] = 0x10;
                _CBSRead[1] = 0x03;
            }
        }

        /// <summary>
        /// Returns every item found across all devices, or an empty array when none answer. A
        /// device is skipped when the opening request gets an empty reply or the read fails
        /// validation; those cases throw nothing here.
        /// </summary>
        public CBSItem[] GetCBSValues(bool changePending)
        {
            var allCBSItems = new List<CBSItem>();

            // The queried addresses, in this order. They are the same addresses
            // DescriptionForCBSIdByOEM knows, and each parsed item keeps the address it came from.
            var deviceAddressList = new byte[]
            {
                0x12,
                0x29,
                0x60,
                0x78
            };
            foreach (var deviceAddress in deviceAddressList)
            {
                // Both addresses must be set and the config pushed before Initialize, because
                // Initialize uses the connector's config. These writes stay in the shared
                // ProtocolConfig after the loop, leaving it at 0x78.
                _controlModule.ProtocolConfig.MessageAddress = deviceAddress;
                _controlModule.ProtocolConfig.InitAddress = deviceAddress;
                _vehicleConnector.SetProtocolConfig(_controlModule.ProtocolConfig);
                _vehicleConnector.Initialize(_controlModule.CommandConnect);

                _logger.Info("Sending CBS query to device address " + Convert.ToString(deviceAddress, 16) + "h");

                var result = _vehicleConnector.SendRead(_CBSRead);
                // Any non-empty reply to the opening request counts as success; its content is not
                // checked.
                if (result.Length >= 1)
                {
                    // UDS ReadDataByIdentifier 0x22 for identifier 0x1001. A reply that passes
                    // ValidateResponse starts 0x62 0x10 and carries the items from byte 3 on.
                    var commandRead = new byte[]
                    {
                        0x22,
                        0x10,
                        0x01
                    };
                    result = _vehicleConnector.SendRead(commandRead);
                    if (ValidateResponse(result))
                    {
                        // ValidateResponse has already required byte 0 to be 0x62, so the read is
                        // always repeated and the items are parsed from the second reply. With
                        // changePending, a one-second pause comes before that repeat.
                        if (result[0] == 0x62)
                        {
                            if (changePending)
                            {
                                Thread.Sleep(1000);
                            }
                            result = _vehicleConnector.SendRead(commandRead);
                            if (!ValidateResponse(result))
                            {
                                // A failing second read drops this device entirely, even though
                                // the first read was valid.
                                continue;
                            }
                        }
                        var CBSList = ParseCBSItems(result, deviceAddress);
                        foreach (var cbs in CBSList)
                        {
                            allCBSItems.Add(cbs);
                        }
                    }
                }
            }
            return allCBSItems.ToArray();
        }

        /// <summary>
        /// Requires at least 5 bytes: the three header bytes plus at least two payload bytes, so
        /// ParseCBSItems never computes a negative length. A null argument throws on the Length
        /// access.
        /// </summary>
        public bool ValidateResponse(byte[] cbsResponse)
        {
            if (cbsResponse.Length < 5)
            {
                return false;
            }
            if (cbsResponse[0] != 0x62)
            {
                return false;
            }
            if (cbsResponse[1] != 0x10)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the ParseReadError code (0 to 5) of the last frame sent. When all four Adjust
        /// values are zero, the values built from the item are kept. Otherwise month and year are
        /// applied to items with ResetType 2, and count and percent to all others.
        /// </summary>
        public int ResetCBSValue(CBSItem selectcbs, byte AdjustCount, byte AdjustPercent, byte AdjustMonth,
            byte AdjustYear)
        {
            var TestCBSStatus = new byte[]
            {
            };
            var ResetCBSValue = new byte[]
            {
            };
            _logger.Info("Sending CBS reset to device address " + Convert.ToString(selectcbs.DeviceAddress, 16) + "h\tID:" +
                         Convert.ToString(selectcbs.CBSId, 16));

            // Four candidate write frames for identifier 0x1001 (0x2E WriteDataByIdentifier). The
            // plain forms put 0x01 at byte 3 and the CBS id at byte 4; the Ext forms put the id at
            // byte 3 and TypeID or 0x01 at byte 4. The Time frames are 9 bytes long and the Value
            // frames 15.
            var TestCBSTimeService = new byte[]
            {
                0x2E,
                0x10,
                0x01,
                0x01,
                selectcbs.CBSId,
                0x64,
                0x1F,
                0xFF,
                0xFF
            };
            var TestCBSTimeServiceExt = new byte[]
            {
                0x2E,
                0x10,
                0x01,
                selectcbs.CBSId,
                selectcbs.TypeID,
                0x64,
                0x1F,
                0xFF,
                0xFF
            };
            var TestCBSValueService = new byte[]
            {
                0x2E,
                0x10,
                0x01,
                0x01,
                selectcbs.CBSId,
                0x64,
                0x1F,
                0x80,
                0x00,
                0x0F,
                0xFF,
                0x0F,
                0x3F,
                0xFF,
                0x00
            };
            var TestCBSValueServiceExt = new byte[]
            {
                0x2E,
                0x10,
                0x01,
                selectcbs.CBSId,
                0x01,
                0x64,
                0x1F,
                0x80,
                0x00,
                0x0F,
                0xFF,
                0x0F,
                0x3F,
                0xFF,
                0x00
            };
            // For date-based items, every frame gets the stored month and a year taken from the
            // low six bits of ServiceYear plus 2. For example, ServiceYear 0x05 gives 7, and 0x45
            // also gives 7. Byte 5 of the two Time frames becomes 0xFF.
            if (selectcbs.ResetType == 2)
            {
                TestCBSTimeService[5] = 0xFF;
                TestCBSTimeService[7] = selectcbs.ServiceMonth;
                TestCBSTimeService[8] = (byte) ((selectcbs.ServiceYear & 0x3F) + 2);

                TestCBSTimeServiceExt[5] = 0xFF;
                TestCBSTimeServiceExt[7] = selectcbs.ServiceMonth;
                TestCBSTimeServiceExt[8] = (byte) ((selectcbs.ServiceYear & 0x3F) + 2);

                TestCBSValueService[11] = selectcbs.ServiceMonth;
                TestCBSValueService[12] = (byte) ((selectcbs.ServiceYear & 0x3F) + 2);

                TestCBSValueServiceExt[11] = selectcbs.ServiceMonth;
                TestCBSValueServiceExt[12] = (byte) ((selectcbs.ServiceYear & 0x3F) + 2);
            }
            // When all four values are zero, the frames stay as built above. Any nonzero value
            // overwrites the fields picked by ResetType, replacing the derived date.
            if (AdjustCount == 0 & AdjustPercent == 0 & AdjustMonth == 0 & AdjustYear == 0)
            {
                _logger.Info("No CBS value changes requested");
            }
            else if (selectcbs.ResetType == 2)
            {
                _logger.Info("Adjusting CBS value to " + Convert.ToString(AdjustMonth, 10) + "." +
                             Convert.ToString(AdjustYear));
                // Years above 15 are written with 0xD0 in the high bits: 17 becomes 0xD0 + 1 =
                // 0xD1, which ParseCBSItem reads back as 16 + 1 = 17. Years 0 to 15 are written
                // unchanged.
                if (AdjustYear > 15)
                {
                    AdjustYear = (byte) (0xD0 + (AdjustYear - 16));
                }
                TestCBSTimeService[7] = AdjustMonth;
                TestCBSTimeService[8] = AdjustYear;
                TestCBSTimeServiceExt[7] = AdjustMonth;
                TestCBSTimeServiceExt[8] = AdjustYear;
                TestCBSValueService[11] = AdjustMonth;
                TestCBSValueService[12] = AdjustYear;
                TestCBSValueServiceExt[11] = AdjustMonth;
                TestCBSValueServiceExt[12] = AdjustYear;
            }
            else
            {
                _logger.Info("Adjusting CBS value to " + Convert.ToString(AdjustCount, 10) + " remaining count, " +
                             Convert.ToString(AdjustPercent) + "% remaining");
                // Percent goes to byte 5 and count to byte 6 in all four frames.
                TestCBSTimeService[6] = AdjustCount;
                TestCBSTimeService[5] = AdjustPercent;
                TestCBSTimeServiceExt[6] = AdjustCount;
                TestCBSTimeServiceExt[5] = AdjustPercent;
                TestCBSValueService[6] = AdjustCount;
                TestCBSValueService[5] = AdjustPercent;
                TestCBSValueServiceExt[6] = AdjustCount;
                TestCBSValueServiceExt[5] = AdjustPercent;
            }
            // Empty only until the switch runs; every case assigns all three frames.
            var TestCBS = new byte[]
            {
            };
            // The item's frame length chooses which frame tests, which resets and which checks
            // status. 8-byte items test with the Ext time frame and reset with the plain time
            // frame. Lengths 12, 13 and any other test with the plain value frame and reset with
            // the Ext time frame.
            switch (selectcbs.FrameLength)
            {
                case 8:
                {
                    TestCBS = TestCBSTimeServiceExt;
                    ResetCBSValue = TestCBSTimeService;
                    TestCBSStatus = TestCBSValueService;
                    break;
                }
                case 12:
                case 13:
                {
                    TestCBS = TestCBSValueService;
                    ResetCBSValue = TestCBSTimeServiceExt;
                    TestCBSStatus = TestCBSTimeService;
                    break;
                }
                default:
                {
                    TestCBS = TestCBSValueService;
                    ResetCBSValue = TestCBSTimeServiceExt;
                    TestCBSStatus = TestCBSTimeService;
                    break;
                }
            }

            // On UDS_Part3 this replaces the choice above for every frame length: test with the
            // Ext value frame, reset with the plain value frame, check status with the Ext time
            // frame.
            if (_controlModule.ProtocolConfig.Protocol == Protocols.UDS_Part3)
            {
                TestCBS = TestCBSValueServiceExt;
                ResetCBSValue = TestCBSValueService;
                TestCBSStatus = TestCBSTimeServiceExt;
            }

            // Reopens the session on the item's own device before writing. The reply to the
            // opening request is not checked here.
            _controlModule.ProtocolConfig.MessageAddress = selectcbs.DeviceAddress;
            _vehicleConnector.SetProtocolConfig(_controlModule.ProtocolConfig);
            _vehicleConnector.Initialize(_controlModule.CommandConnect);
            _vehicleConnector.SendRead(_CBSRead);

            var response = _vehicleConnector.SendRead(TestCBS); // test value
            var result = ParseReadError(response);
            // Each later frame is sent only when the previous reply gave a nonzero ParseReadError
            // code. A reply that parses as 0, including an empty one, ends the sequence and 0 is
            // returned.
            if (result > 0)
            {
                response = _vehicleConnector.SendRead(ResetCBSValue); // reset value
                result = ParseReadError(response);
                if (result > 0)
                {
                    response = _vehicleConnector.SendRead(TestCBSStatus); // test reset status
                    result = ParseReadError(response);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a reply to a code. Empty gives 0, and fewer than 3 bytes gives 5. A 0x7F negative
        /// response gives 1, 2 or 3 when byte 2 is 0x12, 0x22 or 0x31, and 4 for any other byte.
        /// Every other reply of 3 or more bytes gives 0; for example, 7F 2E 31 gives 3.
        /// </summary>
        private int ParseReadError(byte[] cbsResponse)
        {
            var error = 0;
            if (cbsResponse.Length == 0)
            {
                return error;
            }
            if (cbsResponse.Length < 3)
            {
                error = 5;
            }
            else if (cbsResponse[0] == 0x7F)
            {
                switch (cbsResponse[2])
                {
                    case 0x12:
                        error = 1;
                        break;
                    case 0x22:
                        error = 2;
                        break;
                    case 0x31:
                        error = 3;
                        break;
                    default:
                        error = 4;
                        break;
                }
            }
            return error;
        }

        /// <summary>
        /// Drops the three header bytes and cuts the rest into equal frames of the length
        /// FindItemHeader picks. For example, a 27-byte reply leaves 24 payload bytes, which become
        /// two 12-byte items or three 8-byte items.
        /// </summary>
        private IEnumerable<CBSItem> ParseCBSItems(byte[] cbsResult, byte devAddress)
        {
            var cbsValues = new byte[cbsResult.Length - 3];
            for (var i = 0; i < cbsValues.Length; i++)
            {
                cbsValues[i] = cbsResult[i + 3];
            }
            var frameLength = FindItemHeader(cbsValues);
            // No item layout found (0), or a frame shorter than the 8 bytes an item is read from,
            // gives no items.
            var cbsCount = frameLength < 8 ? 0 : cbsValues.Length / frameLength;
            var cbsList = new CBSItem[cbsCount];
            _logger.Info("Found at least " + Convert.ToString(cbsCount));
            for (var i = 0; i < cbsCount; i++)
            {
                var vValue = new byte[frameLength];
                for (var j = 0; j < frameLength; j++)
                {
                    vValue[j] = cbsValues[j + i * frameLength];
                }
                cbsList[i] = ParseCBSItem(vValue, devAddress);
                _logger.Info("CBS item " + Convert.ToString(i + 1) + " is " +
                             StringFunctions.ConvertBytesToHexString(vValue));
            }
            return cbsList;
        }

        /// <summary>
        /// Picks the item size from the payload length. A length divisible by both 8 and 12 (such
        /// as 24, 48 or 0) is ambiguous, so the frame starts are checked against known CBS ids: 12
        /// wins when it fits, then 8, else 0. Other multiples of 8 give 8, other multiples of 12
        /// give 12, and any other length is one frame of that whole length, so 13 gives 13.
        /// </summary>
        private int FindItemHeader(byte[] item)
        {
            var frameLength = 0;
            var frameCountFixed = (item.Length & 7) == 0 & item.Length % 12 == 0;
            if (frameCountFixed)
            {
                if (CBSFrameSearchByLength(item, 8))
                {
                    frameLength = 8;
                }
                if (CBSFrameSearchByLength(item, 12))
                {
                    frameLength = 12;
                }
            }
            else if (item.Length % 8 == 0)
            {
                frameLength = 8;
            }
            else if (item.Length % 12 == 0)
            {
                frameLength = 12;
            }
            else
            {
                // A whole-length frame can be shorter than 8 bytes; ParseCBSItems then yields zero
                // items.
                frameLength = item.Length;
            }
            return frameLength;
        }

        /// <summary>
        /// Steps through the array frameLen bytes at a time, checking only the first byte of each
        /// frame. A single byte outside the listed ids rejects the whole length. An empty array
        /// returns false because no frame is seen.
        /// </summary>
        private bool CBSFrameSearchByLength(byte[] array, int frameLen)
        {
            var foundCBS = false;
            for (var i = 0; i < array.Length; i = i + frameLen)
            {
                var cbsId = array[i];
                switch (cbsId)
                {
                    case 0x01:
                    case 0x02:
                    case 0x03:
                    case 0x04:
                    case 0x06:
                    case 0x07:
                    case 0x10:
                    case 0x11:
                    case 0x12:
                    case 0x13:
                    case 0x14:
                    case 0x20:
                    case 0x21:
                    case 0x64:
                    {
                        foundCBS = true;
                        break;
                    }
                    default:
                        return false;
                }
            }
            return foundCBS;
        }

        /// <summary>
        /// Sets the out values along with the text. The defaults are resetType 1, backupResetType 2
        /// and timeOnly false. Device 0x12 sets both types to 1, and on device 0x60 the ids 0x13,
        /// 0x14, 0x20 and 0x21 are time-only, with resetType 2 and backup 1. Unknown ids or
        /// addresses keep the defaults and get a text naming the hex values.
        /// </summary>
        private string DescriptionForCBSIdByOEM(byte deviceAddress, byte cbsId, out bool timeOnly, out int resetType,
            out int backupResetType)
        {
            resetType = 1;
            backupResetType = 2;
            timeOnly = false;
            switch (deviceAddress)
            {
                case 0x12:
                {
                    resetType = 1;
                    backupResetType = 1;
                    switch (cbsId)
                    {
                        case 0x01:
                            return "Motor oil";
                        case 0x07:
                            return "Spark plugs";
                        default:
                            return "Unknown CBS ID " + StringFunctions.ConvertByteToHexString(cbsId);
                    }
                }
                case 0x29:
                {
                    switch (cbsId)
                    {
                        case 0x02:
                            return "Service item 2";
                        case 0x06:
                            return "Service item 6";
                        default:
                            return "Unknown CBS ID " + StringFunctions.ConvertByteToHexString(cbsId);
                    }
                }
                case 0x60:
                {
                    switch (cbsId)
                    {
                        case 0x01:
                            return "Change engine oil";
                        case 0x07:
                            return "Diesel particulate filter";
                        case 0x02:
                            return "Tire change summer";
                        case 0x06:
                            return "Check dome light on each side of the dashboard";
                        case 0x04:
                            return "Coolant";
                        case 0x03:
                            return "Clutch";
                        case 0x10:
                            return "New hydraulic brake fluid";
                        case 0x11:
                        case 0x64:
                            return "Change microfilter";
                        case 0x12:
                            return "Change air filter";
                        case 0x13:
                            timeOnly = true;
                            resetType = 2;
                            backupResetType = 1;
                            return "Legally required safety check";
                        case 0x14:
                            timeOnly = true;
                            resetType = 2;
                            backupResetType = 1;
                            return "Brake fluid";
                        case 0x20:
                            timeOnly = true;
                            resetType = 2;
                            backupResetType = 1;
                            return "Driver safety check";
                        case 0x21:
                            timeOnly = true;
                            resetType = 2;
                            backupResetType = 1;
                            return "Rear window washer fluid";
                        default:
                            return "Unknown CBS ID " + StringFunctions.ConvertByteToHexString(cbsId);
                    }
                }
                case 0x78:
                {
                    switch (cbsId)
                    {
                        case 0x04:
                            return "Insufficient CBS data";
                        default:
                            return "Unknown CBS ID " + StringFunctions.ConvertByteToHexString(cbsId);
                    }
                }
                default:
                    return "Unknown device address " + StringFunctions.ConvertByteToHexString(deviceAddress) +
                           " + CBS ID = " + StringFunctions.ConvertByteToHexString(cbsId);
            }
        }

        /// <summary>
        /// Needs at least 8 bytes, which ParseCBSItems guarantees. Byte 0 is the id, bytes 1 and 2
        /// become RemainingDistace after SwitchEndianInt16, byte 3 is TypeID, byte 4 the count and
        /// byte 5 the percent. Where the date sits depends on the frame length, and ResetCBSValue
        /// later builds its frames from these fields.
        /// </summary>
        private CBSItem ParseCBSItem(byte[] cbsValue, byte devAddress)
        {
            bool timeOnly;
            int resetType;
            int backupResetType;
            var cbsFrame = new CBSItem
            {
                RawData = cbsValue,
                FrameLength = cbsValue.Length,
                DeviceAddress = devAddress,
                Display = true,
                CBSId = cbsValue[0],
                RemainingDistace = StringFunctions.SwitchEndianInt16(BitConverter.ToInt16(cbsValue, 1)),
                TypeID = cbsValue[3],
                Desc = DescriptionForCBSIdByOEM(devAddress, cbsValue[0], out timeOnly, out resetType, out backupResetType),
                                ResetType = resetType,
                TimeOnly = timeOnly,
                BackupResetType = backupResetType,
                ServiceCount = cbsValue[4],
                RemainingPercent = cbsValue[5],
                DisplayDistance = true
            };
            // Two fixed byte patterns mark an item as hidden. Both tests always run, and either
            // one sets Display to false.
            if (cbsValue[1] == 128 & cbsValue[2] == 0 & cbsValue[5] == 255 & cbsValue[6] == 15 & cbsValue[7] == 255)
            {
                cbsFrame.Display = false;
            }
            if (cbsValue[1] == 0 & cbsValue[2] == 0 & cbsValue[5] == 254 & cbsValue[6] == 0 & cbsValue[7] == 14)
            {
                cbsFrame.Display = false;
            }

            // 8-byte items take month and year from bytes 6 and 7, and 12- or 13-byte items from
            // bytes 7 and 8. Any other length leaves both unset.
            if (cbsValue.Length == 8)
            {
                cbsFrame.ServiceMonth = cbsValue[6];
                cbsFrame.ServiceYear = cbsValue[7];
            }
            else if (cbsValue.Length == 12 || cbsValue.Length == 13)
            {
                cbsFrame.ServiceMonth = cbsValue[7];
                cbsFrame.ServiceYear = cbsValue[8];
                // A high nibble of 0xF in byte 7 marks a date-only item. For example, bytes 0xF5
                // 0x03 give month 5, year 3 and ResetType 2.
                if ((cbsValue[7] & 240) == 240)
                {
                    cbsFrame.TimeOnly = true;
                    cbsFrame.ResetType = 2;
                    cbsFrame.ServiceMonth = (byte) (cbsValue[7] & 15);
                    cbsFrame.ServiceYear = (byte) (cbsValue[8] & 15);
                }
                // A year byte with the 0xD0 bits set stores 16 plus its low nibble, matching the
                // encoding in ResetCBSValue: 0xD1 gives 17.
                if ((cbsValue[8] & 208) == 208)
                {
                    cbsFrame.ServiceYear = 16;
                    cbsFrame.ServiceYear += (byte) (cbsValue[8] & 15);
                }
                // A distance field of 0x80 0x00 marks the item as date-based: ResetType becomes 2
                // and no distance is shown.
                if ((cbsValue[1] == 128) & (cbsValue[2] == 0))
                {
                    cbsFrame.ResetType = 2;
                    cbsFrame.DisplayDistance = false;
                }
            }
            return cbsFrame;
        }
    }
}
