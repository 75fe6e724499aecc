# Stand-in for EVA's GUI: prints one line, then shows a window titled "EVA"; closing it ends with 0.
import tkinter

print("EVA GUI stand-in started", flush=True)
window = tkinter.Tk()
window.title("EVA")
tkinter.Label(window, text="EVA GUI stand-in: close this window to end it.").pack(padx=40, pady=30)
window.mainloop()
