print("RealmBank loaded")
