# GCP network: a custom-mode VPC network with two subnets in {region}. GcpProvider fills the
# placeholders in braces.

terraform {
  required_providers {
    google = { source = "hashicorp/google" }
  }
}

provider "google" {
  project = "{project_id}"
  region  = "{region}"
}

resource "google_compute_network" "main" {
  name                    = "{resource_name}"
  auto_create_subnetworks = false
}

resource "google_compute_subnetwork" "subnet_1" {
  name          = "{resource_name}-subnet-1"
  ip_cidr_range = "{subnet_cidr_1}"
  region        = "{region}"
  network       = google_compute_network.main.id
}

resource "google_compute_subnetwork" "subnet_2" {
  name          = "{resource_name}-subnet-2"
  ip_cidr_range = "{subnet_cidr_2}"
  region        = "{region}"
  network       = google_compute_network.main.id
}

output "resource_id" {
  value = google_compute_network.main.id
}

output "subnet_1_id" {
  value = google_compute_subnetwork.subnet_1.id
}

output "subnet_2_id" {
  value = google_compute_subnetwork.subnet_2.id
}
