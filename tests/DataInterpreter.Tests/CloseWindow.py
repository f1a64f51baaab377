# Test helper: asks the "Circle of Doom" window to close, as a window manager's close button
# does (WM_DELETE_WINDOW).
from Xlib import display, X, protocol

d = display.Display()
windows = [w for w in d.screen().root.query_tree().children if w.get_wm_name() == 'Circle of Doom']
for w in windows:
    w.send_event(protocol.event.ClientMessage(window=w, client_type=d.intern_atom('WM_PROTOCOLS'),
                                              data=(32, [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0])))
d.flush()
