/*
 * Drives a device over a serial port with a framed byte protocol. UComConnect tries each port
 * name, sends a one-byte ID and expects a 9-byte reply carrying a six-character decimal serial,
 * then completes a sync exchange before setting is_connected. Every frame built or checked by
 * UComFrameTx and UComFrameRx holds the device ID, the six stored serial bytes, the payload and an
 * additive checksum, staged in the shared ucom_buf. ExecCmd adds a command handshake on top of
 * these frames, and the Cmd methods pack their arguments into fixed-size payloads for it, so calls
 * must go connect, commands, disconnect.
 */
using System;
using System.IO.Ports;
using System.Text;

public class CUCom
{
/// <summary>
/// Selects the second phase of ExecCmd: DATA_TX sends a payload frame and returns the device's
/// status byte, DATA_RX receives a payload frame and answers it with a zero byte.
/// </summary>
public enum CUComCmdType
{
DATA_RX = 2,
DATA_TX = 1
}

public CUCom()
{
// Only line settings and timeouts are fixed here; PortName is set per candidate in UComTryPort.
serialPort1.BaudRate = 115200;
serialPort1.DataBits = 8;
serialPort1.StopBits = StopBits.One;
serialPort1.Handshake = Handshake.None;
serialPort1.ReadBufferSize = 2048;
// The 2000 ms read timeout makes the single-byte Read calls in the receive loops throw when the
// device stops sending; callers catch this and return 1.
serialPort1.ReadTimeout = 2000;
serialPort1.WriteTimeout = 2000;
}

public CMessenger messenger = new CMessenger();

/// <summary>
/// Sums the first _nbytes bytes modulo 256, because byte addition wraps in the default unchecked
/// context; for example 0xF0 plus 0x20 gives 0x10. Senders store this sum in the last frame byte,
/// and receivers recompute it over all the bytes before it.
/// </summary>
private byte UComCalcChecksum(byte[] _buf, int _nbytes)
{
byte cs = 0;
for (int i = 0; i < _nbytes; i++)
{
cs += _buf[i];
}
return cs;
}

public SerialPort serialPort1 = new SerialPort();

public byte device_id = 0x13;

/// <summary>
/// Raw ASCII serial bytes from the ID reply; after the probe they fill bytes 1 to 6 of every
/// outgoing frame and must match bytes 1 to 6 of every incoming one.
/// </summary>
private byte[] device_info_sn = new byte[6];
public int device_sn = 0;

private byte UComIdTx()
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function UComIdTx");

// Unlike later frames, the ID probe is the bare device ID byte with no serial or checksum.
ucom_buf[0] = device_id;

try
{
serialPort1.Write(ucom_buf, 0, 1);
}
catch (Exception e)
{
if (messenger.mode >= 1) messenger.WriteLine("Error:" + e.Message);
return 1;
}

return 0;
}

private byte UComIdAckRx()
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function UComIdAckRx");

// The ID reply is 9 bytes: device ID, six serial characters, one byte not examined here, then a
// checksum over the first 8.
int nbytes = 9;

try
{
int totalBytes = 0;
// Reads one byte per call until the count is reached, so a short Read can't leave a gap; a timeout
// throws out of the loop into the catch.
while (totalBytes < nbytes)
totalBytes += serialPort1.Read(ucom_buf, totalBytes, 1);
}
catch (Exception e)
{
if (messenger.mode >= 1) messenger.WriteLine("Error: " + e.Message);
return 1;
}

if (messenger.mode >= 3)
{
for (int i = 0; i < nbytes; i++)
{
messenger.WriteLine("     " + "buf[" + i + "]=" + ucom_buf[i]);
}
}

if (ucom_buf[0] != device_id)
{
if (messenger.mode >= 2) messenger.WriteLine("Error: Device ID does not match");
return 1;
}

byte cs = UComCalcChecksum(ucom_buf, nbytes-1);
if (ucom_buf[nbytes-1] != cs)
{
if (messenger.mode >= 2) messenger.WriteLine("Error: Checksum mismatch");
return 1;
}

for (int i = 0; i < device_info_sn.Length; ++i)
device_info_sn[i] = ucom_buf[i + 1];

// The serial is ASCII digits parsed as a decimal int, so the bytes '0','0','1','2','3','4' give
// 1234; a non-digit makes Convert throw, which resets device_sn to 0 and fails the probe.
String sn_str = Encoding.ASCII.GetString(device_info_sn);

try
{
device_sn = Convert.ToInt32(sn_str);
}
catch
{
device_sn = 0;
if (messenger.mode >= 2) messenger.WriteLine("Error: Invalid device S/N");
return 1;
}

return 0;
}

private byte UComFrameRx(byte[] _data, int _data_size)
{
if (messenger.mode >= 3) messenger.WriteLine("Execute function UComFrameRx");

// A frame is the payload plus 8 bytes: ID at index 0, serial at 1 to 6, payload from 7, checksum
// last. A 1-byte payload therefore reads 9 bytes, with the checksum at index 8.
int nbytes = _data_size + 8;

try
{
int totalBytes = 0;
while (totalBytes < nbytes)
totalBytes += serialPort1.Read(ucom_buf, totalBytes, 1);
}
catch (Exception e)
{
if (messenger.mode >= 1) messenger.WriteLine("Error: " + e.Message);
return 1;
}

if (messenger.mode >= 3)
{
for (int i = 0; i < nbytes; i++)
{
messenger.WriteLine("     " + "buf[" + i + "]=0x" + ucom_buf[i].ToString("X2"));
}
}

if (ucom_buf[0] != device_id)
{
if (messenger.mode >= 2) messenger.WriteLine("Error: ID does not match");
return 1;
}

// Frames carrying a different serial are rejected, so only the device that answered the ID probe
// is accepted.
for (int i = 0; i < device_info_sn.Length; ++i)
if (ucom_buf[i + 1] != device_info_sn[i])
{
if (messenger.mode >= 2) messenger.WriteLine("Error: S/N does not match");
return 1;
}

byte cs = UComCalcChecksum(ucom_buf, nbytes-1);
if (ucom_buf[nbytes-1] != cs)
{
if (messenger.mode >= 2) messenger.WriteLine("Error: Checksum mismatch");
return 1;
}

// The payload is copied out only after every check passes, so _data is left untouched on failure.
Array.Copy(ucom_buf, 7, _data, 0, _data_size);

return 0;
}

private byte UComFrameTx(byte[] _data, int _data_size)
{
if (messenger.mode >= 3) messenger.WriteLine("Execute function UComFrameTx");

// Discards stale input before sending, so the next UComFrameRx reads only bytes that arrive after
// this frame.
serialPort1.DiscardInBuffer();

int nbytes = _data_size + 8;

ucom_buf[0] = device_id;
for (int i = 0; i < device_info_sn.Length; ++i)
ucom_buf[i + 1] = device_info_sn[i];
// The payload plus 8 must fit in the 4096-byte ucom_buf, and _data must hold _data_size bytes;
// otherwise Array.Copy throws, and nothing here catches it.
Array.Copy(_data, 0, ucom_buf, 7, _data_size);
ucom_buf[nbytes - 1] = UComCalcChecksum(ucom_buf, nbytes - 1);

try
{
serialPort1.Write(ucom_buf, 0, nbytes);
}
catch (Exception e)
{
if (messenger.mode >= 1) messenger.WriteLine("Error: " + e.Message);
return 1;
}

if (messenger.mode >= 3)
{
for (int i = 0; i < nbytes; i++)
{
messenger.WriteLine("     " + "buf[" + i + "]=0x" + ucom_buf[i].ToString("X2"));
}
}

return 0;
}

private byte UComSyncTx()
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function UComSyncTx");

// A zero-length payload makes the sync request an 8-byte frame of ID, serial and checksum; the
// buffer contents are never read.
byte[] syncBuf = new byte[100];

if (UComFrameTx(syncBuf, 0) != 0)
return 1;

return 0;
}

private byte UComSyncAckRx()
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function UComSyncAckRx");

byte[] syncBuf = new byte[100];

if (UComFrameRx(syncBuf, 6) != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("Error: SYNC ACK recieve failed");
return 1;
}

// The sync reply carries six bytes, each the bitwise complement of the matching serial byte; for a
// serial byte 0x31 the device must send 0xCE.
for (int i = 0; i < device_info_sn.Length; ++i)
if (syncBuf[i] != (byte)~device_info_sn[i])
{
if (messenger.mode >= 2) messenger.WriteLine("Error: SYNC ACK invalid");
return 1;
}

return 0;
}

private byte UComTryPort(string _port)
{
// The port stays open only when the probe succeeds; every other path falls through to Close so the
// next candidate can be opened.
serialPort1.PortName = _port;

bool opened = true;
try
{
serialPort1.Open();
}
catch (Exception e)
{
if (messenger.mode >= 2) messenger.WriteLine("Error:" + e.Message);
opened = false;
}

if (opened)
{
byte res = UComIdTx();
if (res != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("Error: ID transmit failed");
}
else
{
res = UComIdAckRx();
if (res == 0)
return 0;

if (messenger.mode >= 2) messenger.WriteLine("Error: ID ACK recieve failed");
}
}

try
{
serialPort1.Close();
}
catch (Exception e)
{
if (messenger.mode >= 2) messenger.WriteLine("Error:" + e.Message);
}

return 1;
}

public byte UComConnect()
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function UComConnect");

// Returns 1 when already connected instead of reopening the port.
if (is_connected == true)
return 1;

string[] ports = SerialPort.GetPortNames();

if (ports.Length == 0)
{
if (messenger.mode >= 1) messenger.WriteLine("COM ports not found");
return 1;
}
else
{
if (messenger.mode >= 2)
{
messenger.WriteLine("Ports were found:");
for (int i = 0; i < ports.Length; i++)
messenger.WriteLine(ports[i]);
}
}

byte res = 1;
// Tries ports in the order GetPortNames returns them and stops at the first one that passes the ID
// exchange; that port stays open for the sync step.
for (int port_number = 0; port_number < ports.Length; port_number++)
{
string port_name = ports[port_number];
if (messenger.mode >= 2) messenger.WriteLine("Try port: " + port_name);
res = UComTryPort(port_name);
if (res == 0)
break;
}

if (res != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("Device not found");
return 1;
}

if (messenger.mode >= 2)
messenger.WriteLine("Found device with S/N = " + device_sn);

// The sync exchange must also pass after the ID match; on failure the port is closed and
// is_connected stays false.
if (UComSyncTx() != 0)
{
try
{
serialPort1.Close();
}
catch
{
}
return 1;
}

res = UComSyncAckRx();
if (res != 0)
{
try
{
serialPort1.Close();
}
catch
{
}
if (messenger.mode >= 2) messenger.WriteLine("Cannot establish syncronization");
return 1;
}

is_connected = true;

if (messenger.mode >= 1) messenger.WriteLine("Successfull connect");

return 0;
}

public byte UComDisconnect()
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function UComDisconnect");

if (is_connected == false)
return 1;

// The disconnect command's result is only logged. The method reports failure only when Close
// throws, and then is_connected stays true.
byte res = CmdUComDisconnect();

try
{
serialPort1.Close();
}
catch (Exception e)
{
if (messenger.mode >= 2) messenger.WriteLine("Error:" + e.Message);
return 1;
}

if (res != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("Disconnect command failed");
}

is_connected = false;

return 0;
}

/// <summary>
/// Sends a frame holding just _code, then waits for a 1-byte ack that must equal ~_code. For
/// DATA_TX it sends the data frame and returns the device's 1-byte status. For DATA_RX it reads a
/// _size-byte frame into _data and replies with a zero byte. Any other _type sends only the code
/// frame. Any transport or check failure returns 1.
/// </summary>
public byte ExecCmd(CUComCmdType _type, byte _code, byte[] _data, int _size)
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function UComCmdExec");

if (is_connected == false)
return 1;

byte[] codeBuf = new byte[100];
// The code is kept in a field so the helper methods can check the ack against its complement.
cmd_code = _code;
codeBuf[0] = _code;
if (UComFrameTx(codeBuf, 1) != 0)
{
return 1;
}

if (_type == CUComCmdType.DATA_TX)
{
if (UComCmdWithDataTx(_data, _size) != 0)
return 1;
}
else if (_type == CUComCmdType.DATA_RX)
{
if (UComCmdWithDataRx(_data, _size) != 0)
return 1;
}

if (messenger.mode >= 2) messenger.WriteLine("Successful command complete");

return 0;
}

private byte cmd_code = 0;
private byte UComCmdWithDataTx(byte[] _data, int _size)
{
if (messenger.mode >= 3) messenger.WriteLine("Execute function UComCmdWithDataTx");

byte[] cmdBuf = new byte[10];

if (UComFrameRx(cmdBuf, 1) != 0)
{
return 1;
}
if (cmdBuf[0] != (byte)~cmd_code)
return 1;

if (UComFrameTx(_data, _size) != 0)
{
return 1;
}

if (UComFrameRx(cmdBuf, 1) != 0)
{
return 1;
}

if (messenger.mode >= 3) messenger.WriteLine("Remote status = " + cmdBuf[0]);

// The device's status byte is returned as it is, so ExecCmd fails on any nonzero status, not only
// on transport errors.
return cmdBuf[0];
}

private byte UComCmdWithDataRx(byte[] _data, int _size)
{
if (messenger.mode >= 3) messenger.WriteLine("Execute function UComCmdWithDataRx");

byte[] cmdBuf = new byte[10];

if (UComFrameRx(cmdBuf, 1) != 0)
{
return 1;
}
if (cmdBuf[0] != (byte)~cmd_code)
return 1;

if (UComFrameRx(_data, _size) != 0)
{
return 1;
}

// Acknowledges the received data with a one-byte zero payload frame.
cmdBuf[0] = 0;
if (UComFrameTx(cmdBuf, 1) != 0)
{
return 1;
}

return 0;
}

public byte CmdMcuFlashEraseSector(byte _sector)
{
Byte[] data = new byte[1];
data[0] = _sector;
return ExecCmd(CUComCmdType.DATA_TX, 0x20, data, 1);
}

public byte CmdMcuFlashWrite(byte _sector, int _addr, byte[] _data, int _data_offset, int _data_size)
{
byte[] data = new byte[256 + 5];
data[0] = _sector;
// The address is stored low byte first; for example 0x0002_8100 becomes 0x00, 0x81, 0x02, 0x00.
data[1] = (byte)_addr;
data[2] = (byte)(_addr >> 8);
data[3] = (byte)(_addr >> 16);
data[4] = (byte)(_addr >> 24);
Array.Copy(_data, _data_offset, data, 5, _data_size);
return ExecCmd(CUComCmdType.DATA_TX, 0x21, data, 256 + 5);
}

public byte CmdMcuFlashReadInit(int _addr)
{
byte[] data = new byte[4];
data[0] = (byte)_addr;
data[1] = (byte)(_addr >> 8);
data[2] = (byte)(_addr >> 16);
data[3] = (byte)(_addr >> 24);
return ExecCmd(CUComCmdType.DATA_TX, 0x22, data, 4);
}

public byte CmdMcuFlashRead(byte[] _data, int _data_size)
{
byte[] data = new byte[256];
// The device always sends 256 bytes. Only the first _data_size are copied to the caller, and they
// are copied even when res reports failure.
byte res = ExecCmd(CUComCmdType.DATA_RX, 0x23, data, 256);
Array.Copy(data, _data, _data_size);
return res;
}

public byte CmdDFlashWrite(int _addr, byte[] _data, int _data_offset, int _data_size)
{
// The payload is the address and the byte count, both little-endian 32-bit, followed by a 256-byte
// data area: 264 bytes in all, whatever _data_size is.
byte[] data = new byte[256 + 8];

data[0] = (byte)_addr;
data[1] = (byte)(_addr >> 8);
data[2] = (byte)(_addr >> 16);
data[3] = (byte)(_addr >> 24);

data[4] = (byte)_data_size;
data[5] = (byte)(_data_size >> 8);
data[6] = (byte)(_data_size >> 16);
data[7] = (byte)(_data_size >> 24);

Array.Copy(_data, _data_offset, data, 8, _data_size);

return ExecCmd(CUComCmdType.DATA_TX, 0x2A, data, 256 + 8);
}

public byte CmdDFlashReadInit(int _addr, int _data_size)
{
byte[] data = new byte[8];

data[0] = (byte)_addr;
data[1] = (byte)(_addr >> 8);
data[2] = (byte)(_addr >> 16);
data[3] = (byte)(_addr >> 24);

data[4] = (byte)_data_size;
data[5] = (byte)(_data_size >> 8);
data[6] = (byte)(_data_size >> 16);
data[7] = (byte)(_data_size >> 24);

return ExecCmd(CUComCmdType.DATA_TX, 0x2B, data, 8);
}

public byte CmdDFlashRead(byte[] _data, int _data_size)
{
byte[] data = new byte[256];
byte res = ExecCmd(CUComCmdType.DATA_RX, 0x2C, data, 256);
Array.Copy(data, _data, _data_size);
return res;
}

public byte CmdPldCfgStart()
{
byte[] data = new byte[1];
return ExecCmd(CUComCmdType.DATA_TX, 0x30, data, 1);
}

public byte CmdPldCfgWriteBlock(byte[] _data, int _data_size)
{
// Same layout with only the count ahead of the 256-byte area; the data is taken from the start of
// _data.
byte[] data = new byte[256 + 4];

data[0] = (byte)_data_size;
data[1] = (byte)(_data_size >> 8);
data[2] = (byte)(_data_size >> 16);
data[3] = (byte)(_data_size >> 24);

Array.Copy(_data, 0, data, 4, _data_size);

return ExecCmd(CUComCmdType.DATA_TX, 0x31, data, 256 + 4);
}

unsafe public byte CmdPldCfgStatus(byte* _config_status)
{
byte[] data = new byte[1];
// The status byte is written through the pointer even when the command fails.
byte res = ExecCmd(CUComCmdType.DATA_RX, 0x32, data, 1);
*_config_status = data[0];
return res;
}

unsafe public byte CmdGetDeviceInfo(int* _pcb_ver, int* _ldr_ver, int* _sft_ver)
{
byte[] data = new byte[3 * 4];
// Decodes three little-endian 32-bit values from the 12-byte payload; the pointers are written
// even when res is nonzero.
byte res = ExecCmd(CUComCmdType.DATA_RX, 0x02, data, 3 * 4);

*_pcb_ver = data[0] + (data[1] << 8) + (data[2] << 16) + (data[3] << 24);
*_ldr_ver = data[4] + (data[5] << 8) + (data[6] << 16) + (data[7] << 24);
*_sft_ver = data[8] + (data[9] << 8) + (data[10] << 16) + (data[11] << 24);

return res;
}

public byte CmdUComDisconnect()
{
byte[] data = new byte[1];
data[0] = 0;
return ExecCmd(CUComCmdType.DATA_TX, 0xF0, data, 1);
}


public byte CmdUComExit()
{
byte[] data = new byte[1];
data[0] = 0;
return ExecCmd(CUComCmdType.DATA_TX, 0xF1, data, 1);
}

public bool is_connected = false;

/// <summary>
/// Staging buffer shared by every frame sent and received; each call overwrites it, so it only
/// describes the latest frame.
/// </summary>
private byte[] ucom_buf = new byte[4096];
}
