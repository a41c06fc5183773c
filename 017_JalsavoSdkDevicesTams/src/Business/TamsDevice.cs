/*
 * Adapts a TAMS instrument to the ConnectedDevice contract by turning command, calibration and
 * measurement keys into binary Send_Data requests or ASCII "!" commands on the shared
 * TamsCommunication singleton. The send calls do not return replies. Instead the code clears a
 * flag on the singleton (CommandReceived, MeasurementReceived, IsImageUpdated, DatabaseReceived or
 * the auto-focus flag), sends, and then polls that flag with SpinWait.SpinUntil under a timeout.
 * Harvest command keys go to a TamsHarvestCommands instance first, which also supplies its own
 * command definitions. Connect configures those harvest commands and starts communications for the
 * current serial number.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Tams.Business.Converters;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest;
using Jalsavo.Sdk.Devices.Tams.Business.Tams;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Jalsavo.Sdk.Devices.Tams.Business.TamsCommunication;

namespace Jalsavo.Sdk.Devices.Tams.Business
{
	public sealed class TamsDevice : ConnectedDevice, ITamsHarvestDevice
	{
		/// <summary>
		/// Holds the process-wide singleton, so every TamsDevice shares one connection and the same
		/// reply flags.
		/// </summary>
		public readonly TamsCommunication TamsCommunications;
		private readonly ILifecycle _lifecycle;
		private readonly TamsHarvestCommands _harvest;

		public TamsDevice(ILifecycle lifecycle)
		{
			TamsCommunications = TamsCommunication.Instance;
			// The lifecycle is stored on a static property, so constructing another device
			// replaces it for every user of the singleton.
			TamsCommunication.Lifecycle = lifecycle;
			_lifecycle = lifecycle;
			// The serial number is passed as a delegate, so the harvest commands read SerialNumber
			// when they run, including any value assigned below or later.
			_harvest = new TamsHarvestCommands(() => SerialNumber, "tams", true);

			// Adopts the serial number the singleton already holds; otherwise SerialNumber keeps
			// its base-class value.
			if (null != this.TamsCommunications.SerialNumber)
			{
				this.SerialNumber = this.TamsCommunications.SerialNumber;
			}
		}

		/// <summary>
		/// Latest harvest job state.
		/// </summary>
		public HarvestJobSnapshot HarvestStatus => _harvest.Status;

		/// <summary>
		/// Directory on disk where the harvest is being written.
		/// </summary>
		public string HarvestDirectory => _harvest.HarvestDirectory;

		/// <summary>
		/// Result of the most recently completed harvest snapshot's deletion pass.
		/// </summary>
		public TamsBatchDeletionResult? LastBatchDeletion => _harvest.LastBatchDeletion;

		/// <summary>
		/// The harvest command implementation, exposed so callers can drive it directly.
		/// </summary>
		public TamsHarvestCommands GetHarvestCommands() => _harvest;

		public override Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
		{
			// Harvest configuration runs before communications start, so it takes effect even when
			// the start fails and false is returned.
			_harvest.Configure(parameters, _lifecycle.ServiceSettings?.DevicesDataDirectory);

			// Blocks synchronously on the start task, because this method is not async.
			bool result1 = TamsCommunications.StartCommunications(SerialNumber).Result;

			if (result1 == false)
			{
				return Task.FromResult(false);
			}

			// After a successful start, a calibration status request is sent without waiting for
			// its reply.
			TamsCommunications.Send_Data(TamsCommunication.COMMAND.CALIBRATION_REQUEST, TamsCommunication.SUBTYPE.STATUS, "");

			Logger.RLog.Info("TamsDevice.Connect() - SerialNumber: {SerialNumber}", SerialNumber);

			return Task.FromResult(true);
		}

		public override Task<bool> Disconnect()
		{
			TamsCommunications?.Stop_Communications(true);

			Logger.RLog.Info("TamsDevice.Disconnect() - SerialNumber: {SerialNumber}", SerialNumber);

			return Task.FromResult(true);
		}

		/// <summary>
		/// Starts Disconnect without waiting for it to finish.
		/// </summary>
		public override void DeviceRemoved() => AsyncHelper.RunAndForget(Disconnect());

		/// <summary>
		/// Handles auto focus and calibration requests.
		/// </summary>
		public override async Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
		{
			// Each branch resets the auto-focus flag before sending, so a completion left over
			// from an earlier request cannot end the wait. An unknown key sends nothing, and the
			// final wait then runs until its timeout.
			switch (calibrationKey)
			{
				case "surface":
					TamsCommunications.ResetAutoFocusFlag();
					TamsCommunications.Send_Data(COMMAND.AUTOFOCUS_REQUEST, SUBTYPE.SURFACE, "");
					break;

				// Runs two steps, auto focus and then calibration, each waiting up to 60 seconds.
				// A timeout only logs a warning and the next step still runs. The early return
				// skips the shared wait below.
				case "screen":
					TamsCommunications.ResetAutoFocusFlag();
					TamsCommunications.Send_Data(COMMAND.AUTOFOCUS_REQUEST, SUBTYPE.SCREEN, "");

					// Wait for auto focus to complete
					if (!SpinWait.SpinUntil(() => TamsCommunications.IsAutoFocusComplete(), TimeSpan.FromSeconds(60)))
					{
						Logger.RLog.Warning($"Autofocus calibration 'screen' timed out after {60000}ms");
					}

					TamsCommunications.ResetAutoFocusFlag();
					TamsCommunications.Send_Data(COMMAND.CALIBRATION_REQUEST, SUBTYPE.CALIBRATION, "");

					// Wait for auto focus to complete
					if (!SpinWait.SpinUntil(() => TamsCommunications.IsAutoFocusComplete(), TimeSpan.FromSeconds(60)))
					{
						Logger.RLog.Warning($"Autofocus calibration 'screen' timed out after {60000}ms");
					}
					return CalibrationResult.Empty;

				case "gloss":
					TamsCommunications.ResetAutoFocusFlag();
					TamsCommunications.Send_Data(COMMAND.CALIBRATION_REQUEST, SUBTYPE.GLOSS, "");
					break;

				case "calibrate":
					TamsCommunications.ResetAutoFocusFlag();
					TamsCommunications.Send_Data(COMMAND.CALIBRATION_REQUEST, SUBTYPE.CALIBRATION, "");
					break;
			}

			// Shared wait for surface, gloss and calibrate. A timeout is only logged, and the
			// result is CalibrationResult.Empty either way.
			if (!SpinWait.SpinUntil(() => TamsCommunications.IsAutoFocusComplete(), TimeSpan.FromSeconds(60)))
			{
				Logger.RLog.Warning($"Autofocus calibration '{calibrationKey}' timed out after {60000}ms");
			}

			return CalibrationResult.Empty;
		}

		/// <summary>
		/// Handles device commands, such as set focus on/off.
		/// </summary>
		public override async Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
		{
			// Harvest keys skip the CommandReceived handshake and the closing log entry.
			if (TamsHarvestCommands.Handles(commandKey))
			{
				await _harvest.Execute(commandKey, parameters?.ToList() ?? new List<DeviceOperationParameter>());
				return;
			}

			// Cleared before dispatch so the 5-second wait at the end sees only an acknowledgement
			// for this command. StartLiveView, SendFringeState and SendFocusState set it true
			// themselves, so for those the wait returns at once.
			TamsCommunications.CommandReceived = false;

			switch (commandKey)
			{
				case "database":
					GetDatabase();
					break;

				case "autoexpose":
					AutoExpose();
					break;

				case "focus":
					// The focus, surfacetype, led, liveview and fringe keys enumerate parameters
					// directly, so they require a non-null parameter list.
					SendFocusState(parameters!);
					break;

				case "surfacetype":
					// Defaults to "CC" when there is no "state" parameter. If "state" appears more
					// than once, the last one wins. A non-string value throws
					// InvalidCastException.
					string surface_type = "CC";
					foreach (var parameter in parameters!)
					{
						if (parameter.Key == "state")
						{
							surface_type = (string)parameter.Value;
						}
					}
					SendSufaceType(surface_type);
					break;

				case "configuration":
					// Unlike surfacetype, the value here is matched case-insensitively by
					// GetSurfaceType, and an unknown value throws before anything is sent.
					SUBTYPE configuration_type = SUBTYPE.CLEAR_COAT;
					foreach (var parameter in parameters ?? Enumerable.Empty<DeviceOperationParameter>())
					{
						if (parameter.Key == "surface-type")
						{
							configuration_type = GetSurfaceType((string)parameter.Value);
						}
					}
					TamsCommunications.Send_Data(COMMAND.SETTINGS_REQUEST, configuration_type, "");
					break;

				case "led":
					bool led_state = false;
					foreach (var parameter in parameters!)
					{
						if (parameter.Key == "state")
						{
							// Unboxing cast, so the value must be a boxed bool.
							led_state = (bool)parameter.Value;
						}
					}
					SendLedState(led_state);
					break;

				case "liveview":
					bool live_state = false;
					foreach (var parameter in parameters!)
					{
						if (parameter.Key == "state")
						{
							live_state = (bool)parameter.Value;
						}
					}

					await StartLiveView(live_state);
					break;

				case "fringe":
					// The state is inserted verbatim into the ASCII command; for example, "1"
					// becomes "! sfp1    \r".
					string state = "0";
					foreach (var parameter in parameters!)
					{
						if (parameter.Key == "state")
						{
							state = (string)parameter.Value;
						}

					}
					SendFringeState(state);
					break;

				case "calibration":
					TamsCommunications.Send_Data(COMMAND.CALIBRATION_REQUEST, SUBTYPE.STATUS, "");
					break;

				// An unknown key sends nothing but still waits up to 5 seconds for
				// CommandReceived.
				default:
					break;
			}

			// The timeout result is ignored, and the command is logged whether or not it was
			// acknowledged.
			SpinWait.SpinUntil(() => TamsCommunications?.CommandReceived == true, TimeSpan.FromSeconds(5));


			Logger.RLog.Info("TamsDevice.ExecuteCommand() - Command: {CommandKey}, Parameters: {Parameters}", commandKey, parameters != null ? string.Join(", ", parameters.Select(p => $"{p.Key}={p.Value}")) : "None");
		}

		/// <summary>
		/// Handles device measurements.
		/// </summary>
		public override async Task<MeasurementComponent> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
		{
			// Surface type and algorithm requests are sent in parameter order ahead of the
			// measurement request, without waiting for acknowledgements. An unknown value throws
			// ArgumentOutOfRangeException before the measurement is requested.
			foreach (var parameter in parameters ?? Enumerable.Empty<DeviceOperationParameter>())
			{
				if (parameter.Key == "surface-type")
				{
					TamsCommunications.Send_Data(COMMAND.SETTINGS_REQUEST, GetSurfaceType((string)parameter.Value), "");
				}
				else if (parameter.Key == "algorithm")
				{
					// Only clear coat algorithms are offered, so the clear coat algorithm command applies them.
					TamsCommunications.Send_Data(COMMAND.ALGO_CC, GetAlgorithm((string)parameter.Value), "");
				}
			}
			// Cleared just before the request, so only a result arriving afterwards ends the
			// 30-second wait.
			TamsCommunications.MeasurementReceived = false;
			TamsCommunications.Send_Data(COMMAND.MEASUREMENT_REQUEST, SUBTYPE.NO_SUBTYPE, "");

			// Success needs both the flag and a non-null LastTamsResult. If the converter returns
			// null, control falls through to the failure path.
			if (SpinWait.SpinUntil(() => TamsCommunications?.MeasurementReceived == true, TimeSpan.FromSeconds(30))
				&& TamsCommunications.LastTamsResult != null)
			{
				var converter = new TamsMeasurementComponentToResultConverter();
				var measurementComponent = converter.ConvertToMeasurementComponent(TamsCommunications.LastTamsResult);
				if (measurementComponent != null)
				{
					return measurementComponent;
				}
			}

			// Logged only when no measurement is returned.
			Logger.RLog.Info("TamsDevice.ExecuteMeasurement() - Measurement: {MeasurementKey}, Parameters: {Parameters}", measurementKey, parameters != null ? string.Join(", ", parameters.Select(p => $"{p.Key}={p.Value}")) : "None");

			// Failure is reported as an empty component of type None, not as an exception.
			return new MeasurementComponent { Type = MeasurementTypes.None };
		}

		public override async Task<(byte[] Data, string MimeType)> GetImage(string? sourceKey, double? exposureTimeMilliseconds, double? quality)
		{
			// When live view is off, the display is switched to white, then after a 2-second pause
			// live view is started, before waiting for a frame.
			if (!TamsCommunications.IsLiveViewActive)
			{
				SendLedState(true);
				await Task.Delay(2000);
				await StartLiveView(true);
			}

			// Cleared so only a frame arriving after this point counts. On a 20-second timeout the
			// result is an empty byte array still labelled image/png.
			TamsCommunications.IsImageUpdated = false;
			Func<bool> waiting_image_check = GetWaitingCheck;
			return SpinWait.SpinUntil(waiting_image_check, TimeSpan.FromSeconds(20)) ? GetPngImage() : (bytes: [], mimeType: "image/png");
		}

		private void AutoExpose()
		{
			// ASCII commands are "!" followed by a mnemonic, padding spaces and a carriage return.
			string command = "! ae    \r";
			TamsCommunications.SendASCIICommand(command);
		}

		private Task<bool> StartLiveView(bool state)
		{
			if (state == true)
			{
				string command = "! stalv    \r";
				TamsCommunications.SendASCIICommand(command);
				// IsLiveViewActive records the requested state as soon as the command is sent,
				// without waiting for the device to confirm it.
				TamsCommunications.IsLiveViewActive = true;
			}
			else
			{
				string command = "! stolv    \r";
				TamsCommunications.SendASCIICommand(command);
				TamsCommunications.IsLiveViewActive = false;
			}

			// Marks the command as acknowledged so the wait in ExecuteCommand ends immediately.
			TamsCommunications!.CommandReceived = true;

			return Task.FromResult(true);
		}

		private bool GetWaitingCheck()
		{
			return TamsCommunications.IsImageUpdated;
		}

		private (byte[] bytes, string mimeType) GetPngImage()
		{
			return TamsCommunications.GetImage();
		}

		/// <summary>
		/// Case-insensitive, so "Ec" maps to E_COAT. A null or unrecognised value falls through to
		/// the last arm and throws.
		/// </summary>
		private static SUBTYPE GetSurfaceType(string value) => value?.ToLowerInvariant() switch
		{
			"cc" => SUBTYPE.CLEAR_COAT,
			"ec" => SUBTYPE.E_COAT,
			"rm" => SUBTYPE.R_MAT,
			_ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown TAMS surface type.")
		};

		/// <summary>
		/// Case-insensitive; for example, "CC_Renault" maps to CC_RENAULT. Any other value,
		/// including null, throws.
		/// </summary>
		private static SUBTYPE GetAlgorithm(string value) => value?.ToLowerInvariant() switch
		{
			"cc_tams_std" => SUBTYPE.CC_TAMS_STD,
			"cc_renault" => SUBTYPE.CC_RENAULT,
			"cc_ws_bands" => SUBTYPE.CC_WS_BANDS,
			"cc_o_rough" => SUBTYPE.CC_O_ROUGH,
			"cc_curvature_k" => SUBTYPE.CC_CURVATURE_K,
			"cc_texture_t" => SUBTYPE.CC_TEXTURE_T,
			"cc_tension" => SUBTYPE.CC_TENSION,
			_ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown TAMS algorithm.")
		};

		/// <summary>
		/// Advertises only the configuration command plus the harvest definitions, even though
		/// ExecuteCommand accepts further keys.
		/// </summary>
		public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands()
		{
			var commands = new List<DeviceCommandDefinition>
			{
				new()
				{
					Identifier = "configuration",
					Title = "Configuration",
					Category = "settings",
					Parameters =
					[
						new()
						{
							Key = "surface-type",
							Type = DeviceOperationParameterTypes.String,
							Description = "Specify the surface type - Clear Coat / E-Coat / Raw / Interior / None."
						}
					]
				},

			};
			commands.AddRange(_harvest.Definitions());
			return Task.FromResult(commands.AsEnumerable());
		}

		/// <summary>
		/// Lists surface, screen and calibrate; the gloss key handled by ExecuteCalibration is not
		/// listed.
		/// </summary>
		public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
		{
			var calibrations = new List<DeviceCalibrationDefinition>();

			calibrations.Add(new()
			{
				Identifier = "surface",
				Title = "Auto Focus Surface",
				Description = "Performs an auto focus on the surface, using the texture tile reference.",
				Category = "calibration",
				Parameters = []
			});

			calibrations.Add(new()
			{
				Identifier = "screen",
				Title = "Auto Focus Screen",
				Description = "Performs an auto focus on the screen, using the mirror tile reference.",
				Category = "calibration",
				Parameters = []
			});

			calibrations.Add(new()
			{
				Identifier = "calibrate",
				Title = "Calibration",
				Description = "Performs calibration measurement, using the mirror tile reference.",
				Category = "calibration",
				Parameters = []
			});

			return Task.FromResult(calibrations.AsEnumerable());
		}

		/// <summary>
		/// The surface-type and algorithm parameter keys match the ones ExecuteMeasurement reads.
		/// </summary>
		public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
		{
			var commands = new List<DeviceCommandDefinition>
			{
				new()
				{
					Identifier = "measure",
					Title = "Measure",
					Category = "measure",
					Parameters =
					[
						new()
						{
							Key = "include-attachments",
							Type = DeviceOperationParameterTypes.Boolean,
							Description =
								"Specify whether to include the attachments, such as images."
						},
						new()
						{
							Key = "surface-type",
							Type = DeviceOperationParameterTypes.String,
							Description = "Specify the surface type - Clear Coat / E-Coat / Raw ."
						},
						new()
						{
							Key = "algorithm",
							Type = DeviceOperationParameterTypes.String,
							Description = "Specify the algorithm type."
						}
					]
				},
				new()
				{
					Identifier = "calibrate",
					Title = "Calibrate",
					Category = "calibrate",
					Parameters = []
				}
			};
			return Task.FromResult(commands.AsEnumerable());
		}

		/// <summary>
		/// The LED state is expressed as a display colour: white for on, black for off.
		/// </summary>
		private void SendLedState(bool state)
		{
			if (state == true)
			{
				TamsCommunications.Send_Data(COMMAND.DISPLAY_REQUEST, SUBTYPE.WHITE, "");
			}
			else
			{
				TamsCommunications.Send_Data(COMMAND.DISPLAY_REQUEST, SUBTYPE.BLACK, "");
			}
		}

		private void SendFringeState(string state)
		{
			string fringecommand = "! sfp" + state + "    " + '\r';
			TamsCommunications.SendASCIICommand(fringecommand);
			TamsCommunications.CommandReceived = true;
		}

		private void SendFocusState(IEnumerable<DeviceOperationParameter> parameters)
		{
			SUBTYPE type = SUBTYPE.AF_Y_50;//default 16
			foreach (var parameter in parameters)
			{
				if (parameter.Key == "state")
				{
					// Unboxing cast, so the value must be a boxed SUBTYPE or its underlying
					// integral type; anything else throws InvalidCastException.
					type = (SUBTYPE)parameter.Value;
				}
			}

			TamsCommunications.Send_Data(COMMAND.SETTINGS_REQUEST, type, "");
			TamsCommunications.CommandReceived = true;
		}

		private void SendSufaceType(string type)
		{
			// Case-sensitive; any value other than exactly "CC", "EC" or "RM" sends nothing, and
			// ExecuteCommand then waits out its 5-second timeout.
			switch (type)
			{
				case "CC":
					TamsCommunications.Send_Data(COMMAND.SETTINGS_REQUEST, SUBTYPE.CLEAR_COAT, "");
					break;

				case "EC":
					TamsCommunications.Send_Data(COMMAND.SETTINGS_REQUEST, SUBTYPE.E_COAT, "");
					break;

				case "RM":
					TamsCommunications.Send_Data(COMMAND.SETTINGS_REQUEST, SUBTYPE.R_MAT, "");
					break;
			}
		}

		/// <summary>
		/// Repeats while DatabaseRequested stays true, which this class never sets to false itself.
		/// Each pass re-sends the start request and waits up to 5 seconds for DatabaseReceived.
		/// </summary>
		private void GetDatabase()
		{
			TamsCommunications.DatabaseRequested = true;
			while (TamsCommunications.DatabaseRequested)
			{
				// Cleared before each send, so only a reply to this pass ends the wait. A timeout
				// simply leads to another send.
				TamsCommunications.DatabaseReceived = false;
				TamsCommunications.Send_Data(COMMAND.DATABASE_REQUEST, SUBTYPE.START, "");
				SpinWait.SpinUntil(() => TamsCommunications?.DatabaseReceived == true, TimeSpan.FromSeconds(5));
			}
		}
	}

}
