python -m pip install pyserial
