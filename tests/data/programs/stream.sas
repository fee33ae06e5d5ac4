Input=&INPUT Other=&OTHER
Region=&REGION
