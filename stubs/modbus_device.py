#!/usr/bin/python3
"""Stand-in for the Modbus IO device, on Debian's python3-pymodbus 3.0: a Modbus server with
65536 coils and 65536 holding registers from address 0, for one slave id.

    /usr/bin/python3 stubs/modbus_device.py tcp HOST:PORT SLAVE
    /usr/bin/python3 stubs/modbus_device.py rtu DEVICE SLAVE     (9600 baud, 8N1)
"""
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer, StartTcpServer
from pymodbus.transaction import ModbusRtuFramer

mode, where, slave = sys.argv[1], sys.argv[2], int(sys.argv[3])
device = ModbusSlaveContext(co=ModbusSequentialDataBlock(0, [False] * 65536),
                            hr=ModbusSequentialDataBlock(0, [0] * 65536), zero_mode=True)
context = ModbusServerContext(slaves={slave: device}, single=False)
if mode == "tcp":
    host, port = where.rsplit(":", 1)
    StartTcpServer(context=context, address=(host, int(port)))
else:
    StartSerialServer(context=context, framer=ModbusRtuFramer, port=where, baudrate=9600,
                      bytesize=8, parity="N", stopbits=1)
