print("game1")
