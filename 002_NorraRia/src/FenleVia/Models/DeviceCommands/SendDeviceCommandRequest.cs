using System.ComponentModel.DataAnnotations;

namespace FenleVia.Models.DeviceCommands
{
 /// <summary>
 /// Request to send a command to a device
 /// </summary>
 public class SendDeviceCommandRequest
 {
 /// <summary>
 /// Device ID to send the command to
 /// </summary>
 [Required]
 [Range(1, int.MaxValue, ErrorMessage = "DeviceId must be greater than 0")]
 public int DeviceId { get; set; }

 /// <summary>
 /// Command code to execute
 /// </summary>
 [Required(ErrorMessage = "CommandCode is required")]
 [StringLength(500, ErrorMessage = "CommandCode cannot exceed 500 characters")]
 public string CommandCode { get; set; }

 /// <summary>
 /// Whether to wait for device response (default: true)
 /// </summary>
 public bool WaitForResponse { get; set; } = true;
 }
}
