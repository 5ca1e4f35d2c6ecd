/// <summary>
/// Writes a firmware image into device flash through a connected CUcom, one block at a time, and
/// reads each block back to verify it. Tsector_info records a sector's number, start address and
/// size, and CLpc2368SectorInfo lists the sectors the updater can touch. CUpdateMcuFlash must be
/// driven as Start, then Step until steps_remains reaches zero, then Finish. Start and Finish each
/// rewrite a four-byte mark at 0x0007_D000: 0 before the image and the caller's software version
/// after it.
/// </summary>
public class Tsector_info
{
public Tsector_info(int _sector_number, int _start_addr, int _size)
{
sector_number = _sector_number;
start_addr = _start_addr;
size = _size;
}

public int sector_number;
public int start_addr;
public int size;
};

public class CLpc2368SectorInfo
{
public Tsector_info[] data = new Tsector_info[]
{
new Tsector_info(11, 0x0002_0000, 0x0000_8000),
new Tsector_info(12, 0x0002_8000, 0x0000_8000),
new Tsector_info(13, 0x0003_0000, 0x0000_8000),
new Tsector_info(14, 0x0003_8000, 0x0000_8000),
new Tsector_info(15, 0x0004_0000, 0x0000_8000),
new Tsector_info(16, 0x0004_8000, 0x0000_8000),
new Tsector_info(17, 0x0005_0000, 0x0000_8000),
new Tsector_info(18, 0x0005_8000, 0x0000_8000),
new Tsector_info(19, 0x0006_0000, 0x0000_8000),
new Tsector_info(20, 0x0006_8000, 0x0000_8000),
new Tsector_info(21, 0x0007_0000, 0x0000_8000),
new Tsector_info(22, 0x0007_8000, 0x0000_1000),
new Tsector_info(23, 0x0007_9000, 0x0000_1000),
new Tsector_info(24, 0x0007_A000, 0x0000_1000),
new Tsector_info(25, 0x0007_B000, 0x0000_1000),
new Tsector_info(26, 0x0007_C000, 0x0000_1000),
new Tsector_info(27, 0x0007_D000, 0x0000_1000),
};
};



public class CUpdateMcuFlash
{
/// <summary>
/// The image and flash offsets are equal, so image byte n is programmed at flash address n, and
/// everything below 0x0002_0000 in the image is skipped.
/// </summary>
private static int default_data_buf_offset = 0x0002_0000;
private static int default_mcu_flash_offset = 0x0002_0000;
private static int default_block_size = 256;
private static int default_mcu_flash_special_block_offset = 0x0007_D000;

public CMessenger messenger = new CMessenger();

public CLpc2368SectorInfo SectorInfo = new CLpc2368SectorInfo();

public CUCom UCom = null;

int McuFlashAddrToSector(int _addr)
{
// Returns 0 for an address outside every listed range, for example 0x0001_0000.
foreach (var e in SectorInfo.data)
if (_addr >= e.start_addr && _addr < (e.start_addr + e.size))
return e.sector_number;
return 0;
}

byte McuFlashIsNewSector(int _addr)
{
// Matches only exact sector starts, so Step erases a sector just when its write cursor lands on
// that boundary. This works because every full step advances 256 bytes and each listed start is a
// multiple of 256.
foreach (var e in SectorInfo.data)
if (_addr == e.start_addr)
return 1;
return 0;
}

byte MakeSpecialMark(int _val)
{
byte[] buf = new byte[4];
buf[0] = (byte)(_val);
buf[1] = (byte)(_val >> 8);
buf[2] = (byte)(_val >> 16);
buf[3] = (byte)(_val >> 24);
// Erases the sector that holds the mark, then writes the value low byte first at its start;
// CmdMcuFlashWrite sends its whole 256-byte area, so the rest of that block is written as zeros.
if (UCom.CmdMcuFlashEraseSector((byte)McuFlashAddrToSector(default_mcu_flash_special_block_offset)) != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("CmdMcuFlashEraseSector in MakeSpecialMark call is FAILED");
return 1;
}

if (UCom.CmdMcuFlashWrite((byte)McuFlashAddrToSector(default_mcu_flash_special_block_offset), default_mcu_flash_special_block_offset, buf, 0, 4) != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("CmdMcuFlashWrite in MakeSpecialMark call is FAILED");
return 1;
}

return 0;
}

byte[] data = null;

public byte Start(byte[] _data, int _size)
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function CUpdateMcuFlash::Start");

if (UCom == null)
return 1;

// The image must extend past the skipped region.
if (_size <= default_data_buf_offset)
return 1;

data = _data;
// One step per 256-byte block, rounded up by the +1; for _size = 0x0002_0000 + 600 this gives 600
// / 256 + 1 = 3 steps of 256, 256 and 88 bytes.
int cnt = (_size - default_data_buf_offset) / default_block_size + 1;

steps_total = cnt;
steps_remains = cnt;

bytes_remains = _size - default_data_buf_offset;
buf_addr = default_data_buf_offset;
flash_addr = default_mcu_flash_offset;

if (messenger.mode >= 2) messenger.WriteLine("Total steps count = " + steps_total);

// Writing mark 0 before any block means the version mark appears only after Finish.
if (MakeSpecialMark(0) != 0)
return 1;

return 0;
}

public int steps_total;
public int steps_remains;

int bytes_remains;
int buf_addr;
int flash_addr;

public byte Step()
{
if (messenger.mode >= 2) messenger.WriteLine("Execute function CUpdateMcuFlash::Step");

if (UCom == null)
return 1;

if (steps_remains == 0)
return 1;

int cur_block_size;

// The final block takes the remaining byte count; all the others are a full 256 bytes.
if (bytes_remains < default_block_size)
cur_block_size = bytes_remains;
else
cur_block_size = default_block_size;

if (McuFlashIsNewSector(flash_addr)!= 0)
if (UCom.CmdMcuFlashEraseSector((byte)McuFlashAddrToSector(flash_addr)) != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("CmdMcuFlashEraseSector call is FAILED");
return 1;
}

if(data == null) return 1;

if (messenger.mode >= 2)
{
messenger.WriteLine("flash_addr = 0x" + flash_addr.ToString("X8"));
messenger.WriteLine("buf_addr = 0x" + buf_addr.ToString("X8"));
messenger.WriteLine("block_size = " + cur_block_size);
}
if (UCom.CmdMcuFlashWrite((byte)McuFlashAddrToSector(flash_addr), flash_addr, data, buf_addr, cur_block_size) != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("CmdMcuFlashWrite call is FAILED");
return 1;
}

// Verifies by pointing the device read address at the block just written, reading 256 bytes back
// and comparing the first cur_block_size with the image. A mismatch returns 1 without moving the
// cursors, so calling Step again retries the same block.
if (UCom.CmdMcuFlashReadInit(flash_addr) != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("CmdMcuFlashReadInit call is FAILED");
return 1;
}

byte[] data_buf = new byte[cur_block_size];
if (UCom.CmdMcuFlashRead(data_buf, cur_block_size) != 0)
{
if (messenger.mode >= 2) messenger.WriteLine("CmdMcuFlashRead call is FAILED");
return 1;
}
for (int i = 0; i < cur_block_size; ++i)
if (data_buf[i] != data[buf_addr + i])
return 1;

// Cursors advance only after verification and move together, so buf_addr and flash_addr stay
// equal.
steps_remains -= 1;
bytes_remains -= cur_block_size;
flash_addr += cur_block_size;
buf_addr += cur_block_size;

if (messenger.mode >= 2) messenger.WriteLine("bytes_remains = " + bytes_remains);

return 0;
}

public byte Finish(int _sft_ver)
{
if (messenger.mode >= 2) messenger.WriteLine("UpdateMcuFlash finish:");

// Replaces the zero mark with _sft_ver, erasing that sector again first.
if (MakeSpecialMark(_sft_ver) != 0)
return 1;

return 0;
}
};
