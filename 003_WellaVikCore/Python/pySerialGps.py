# GPS reader of the Trident receiver software: reads the NMEA sentences of a GPS receiver on a serial port
# (pyserial) and prints one line per event for IxvotiaPySerialPortGps:
#   OPEN <port>  |  FIX <latitude> <longitude> <hh:mm:ss>  |  ERROR <message>
import sys


def degrees(value, hemisphere):
    whole = int(float(value) / 100)
    result = whole + (float(value) - whole * 100) / 60
    return -result if hemisphere in ("S", "W") else result


def fix(fields):
    if fields[0].endswith("GGA") and len(fields) > 6 and fields[6] not in ("", "0"):
        time, lat, north, lon, east = fields[1:6]
    elif fields[0].endswith("RMC") and len(fields) > 6 and fields[2] == "A":
        time, lat, north, lon, east = fields[1], fields[3], fields[4], fields[5], fields[6]
    else:
        return None
    return "FIX %.6f %.6f %s:%s:%s" % (degrees(lat, north), degrees(lon, east), time[0:2], time[2:4], time[4:6])


def main(port, baud):
    try:
        import serial
        gps = serial.Serial(port, int(baud), timeout=1)
    except Exception as error:
        print("ERROR Failed to open GPS port %s: %s" % (port, error), flush=True)
        return 1
    print("OPEN " + port, flush=True)
    while True:
        sentence = gps.readline().decode("ascii", "replace").strip()
        try:
            line = fix(sentence.split("*")[0].split(",")) if sentence.startswith("$") else None
        except ValueError:
            line = None
        if line:
            print(line, flush=True)


if __name__ == "__main__":
    sys.exit(main(sys.argv[1], sys.argv[2]))
